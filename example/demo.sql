-- Databases to try the example on: demo (two tables, a view and a procedure) and stock.
-- Each batch (separated by GO) runs on a connection of its own, so each one names its database.
create database [demo]
GO
use [demo]
create table [goods] (
    [id] int not null primary key identity(1,1),
    [name] nvarchar(50) not null,
    [price] decimal(10,2) null default ((0)),
    [code] varchar(20) null unique,
    [remark] nvarchar(200) null
)
exec sp_addextendedproperty N'MS_Description', N'goods name', N'user', N'dbo', N'table', N'goods', N'column', N'name'
create table [orders] (
    [id] int not null primary key identity(1,1),
    [goods_id] int not null,
    [qty] int not null default ((1))
)
insert into [goods] ([name], [price], [code]) values (N'pen', 2.50, 'P-1')
insert into [orders] ([goods_id]) values (1)
GO
use [demo]
exec('create view [v_goods] as select [id], [name], [price] from [goods]')
exec('create procedure [p_order_count] as select count(*) from [orders]')
GO
create database [stock]
GO
use [stock]
create table [store] ([id] int not null primary key identity(1,1), [goods_code] varchar(20) not null, [amount] int not null default ((0)))
exec('create view [v_store] as select [goods_code], [amount] from [store]')
