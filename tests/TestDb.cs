using System;
using System.Data;
using System.Linq;
using ModuleReuse.dbHelper;
using Xunit;

// The Common.Log file and Mtd.XmlPathSQLStructure are one per program: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModuleReuse.Tests
{
    /// <summary>Databases for the tests, made through the DB helper on the configured server.</summary>
    static class TestDb
    {
        /// <summary>
        /// These columns give every feature the compare reads: identity key, not null, decimal
        /// scale, defaults, unique and a description.
        /// </summary>
        public const string Goods = "create table [goods] ([id] int not null primary key identity(1,1), [name] nvarchar(50) not null,"
            + " [price] decimal(10,2) null default ((0)), [code] varchar(20) null unique, [remark] nvarchar(200) null default ('none'))"
            + " exec sp_addextendedproperty N'MS_Description', N'goods name', N'user', N'dbo', N'table', N'goods', N'column', N'name'";
        public const string Orders = "create table [orders] ([id] int not null primary key identity(1,1), [goods_id] int not null, [qty] int not null default ((1)), [status] varchar(10) null default ('new'))";
        /// <summary>
        /// create view and create procedure must start a batch, and Run puts use in front, hence
        /// exec.
        /// </summary>
        public const string View = "exec('create view [v_goods] as select [id], [name] from [goods]')";
        public const string Procedure = "exec('create procedure [p_count] as select count(*) from [orders]')";

        /// <summary>Makes a database of a new name and runs each batch in it.</summary>
        public static string Create(string prefix, params string[] batches)
        {
            // Eight hex digits of a Guid keep names apart between tests and runs.
            string name = prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            new DB().ExecuteNonQuery("create database [" + name + "]");
            Run(name, batches);
            return name;
        }

        public static void Run(string name, params string[] batches)
        {
            // Each batch is its own call with its own use, because every new DB starts at the
            // configured database.
            foreach (string batch in batches)
                new DB().ExecuteNonQuery("use [" + name + "] " + batch);
        }

        /// <summary>Each row as its values joined by |.</summary>
        public static string[] Rows(DataTable dt)
        {
            // A DBNull value joins as an empty string, which gives the empty fields in
            // "1|id|int|10|0|0|1|0|1||".
            return dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }
    }
}
