-- Changes to compare and synchronise, after "backup demo stock": a table and a column dropped,
-- columns widened, a view dropped.
use [demo]
drop table [orders]
alter table [goods] drop column [remark]
alter table [goods] alter column [code] varchar(50) null
drop view [v_goods]
GO
use [stock]
alter table [store] alter column [goods_code] varchar(40) not null
