// SQL Server 替身: 目录视图 (sysobjects, syscolumns, systypes, sys.objects/tables/columns/..., INFORMATION_SCHEMA) —
// 每个会话建成 SQLite 临时视图, 内容来自 SQLite 自己的目录 (sqlite_master, pragma_table_info) 与存下的过程表.
namespace SqlServerStandIn
{
    public static class Catalog
    {
        const string UserObjects = @"SELECT name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS t, sql FROM main.sqlite_master
            WHERE type IN ('table','view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name NOT LIKE '!_!_tsql!_%' ESCAPE '!'
            UNION ALL SELECT name, type, definition FROM main.__tsql_procs";

        const string Types = @"SELECT * FROM (VALUES ('int',56,4,10,0),('bigint',127,8,19,0),('smallint',52,2,5,0),('tinyint',48,1,3,0),('bit',104,1,1,0),
            ('decimal',106,17,38,38),('numeric',108,17,38,38),('float',62,8,53,0),('real',59,4,24,0),('money',60,8,19,4),('smallmoney',122,4,10,4),
            ('datetime',61,8,23,3),('smalldatetime',58,4,16,0),('datetime2',42,8,27,7),('date',40,3,10,0),('time',41,5,16,7),('uniqueidentifier',36,16,0,0),
            ('char',175,8000,0,0),('varchar',167,8000,0,0),('nchar',239,8000,0,0),('nvarchar',231,8000,0,0),('text',35,16,0,0),('ntext',99,16,0,0),
            ('binary',173,8000,0,0),('varbinary',165,8000,0,0),('image',34,16,0,0),('xml',241,-1,0,0),('sysname',231,256,0,0))";

        /// <summary>目录视图名 (第一次建视图时定下, 之后只读)</summary>
        public static HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>各目录视图的 SQL: 用户视图 (存在 main 里, 不能引用 temp 视图) 引用它们时直接嵌入</summary>
        public static Dictionary<string, string> Defs = new();

        public static void CreateViews(Session s)
        {
            // These views differ from SQL Server in several ways. Check, default, key and foreign
            // key constraint views never return rows. Creation and change dates are one fixed
            // value. The only database is master, and the only schema is dbo. Every index reports
            // the same type, 2, and counts as a primary key only when its name starts with
            // sqlite_autoindex. A column is an identity only when its table's SQL contains
            // AUTOINCREMENT.
            var views = new Dictionary<string, string>
            {
                ["sysobjects"] = $@"SELECT name, tsql_objid(name) AS id, t AS xtype, t AS type, 1 AS uid, 0 AS parent_obj, 0 AS status, 0 AS category, '2020-01-01 00:00:00.000' AS crdate, '2020-01-01 00:00:00.000' AS refdate FROM ({UserObjects})",
                ["sys_objects"] = $@"SELECT name, tsql_objid(name) AS object_id, 1 AS schema_id, 0 AS parent_object_id, t AS type,
                    CASE t WHEN 'U' THEN 'USER_TABLE' WHEN 'V' THEN 'VIEW' WHEN 'P' THEN 'SQL_STORED_PROCEDURE' WHEN 'TR' THEN 'SQL_TRIGGER' ELSE 'SQL_SCALAR_FUNCTION' END AS type_desc,
                    '2020-01-01 00:00:00.000' AS create_date, '2020-01-01 00:00:00.000' AS modify_date, 0 AS is_ms_shipped FROM ({UserObjects})",
                ["sys_all_objects"] = "SELECT * FROM (@@sys_objects@@)",
                ["sys_tables"] = "SELECT * FROM (@@sys_objects@@) WHERE type = 'U'",
                ["sys_views"] = "SELECT * FROM (@@sys_objects@@) WHERE type = 'V'",
                ["sys_procedures"] = "SELECT * FROM (@@sys_objects@@) WHERE type = 'P'",
                ["sys_sql_modules"] = "SELECT tsql_objid(name) AS object_id, definition FROM main.__tsql_procs",
                ["syscomments"] = "SELECT tsql_objid(name) AS id, 1 AS colid, definition AS text FROM main.__tsql_procs UNION ALL SELECT tsql_objid(name), 1, sql FROM main.sqlite_master WHERE type = 'view'",
                ["sys_schemas"] = "SELECT 'dbo' AS name, 1 AS schema_id, 1 AS principal_id",
                ["sys_types"] = $"SELECT column1 AS name, column2 AS system_type_id, column2 AS user_type_id, column3 AS max_length, column4 AS precision, column5 AS scale, 1 AS schema_id, 0 AS is_user_defined FROM ({Types})",
                ["systypes"] = $"SELECT column1 AS name, column2 AS xtype, column2 AS xusertype, column3 AS length, column4 AS prec, column5 AS scale, 1 AS uid FROM ({Types})",
                ["syscolumns"] = $@"SELECT tsql_objid(m.name) AS id, p.name AS name, p.cid + 1 AS colid, p.cid + 1 AS colorder, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'xtype') AS xtype, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'xtype') AS xusertype,
                    tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'length') AS length, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'prec') AS prec, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'scale') AS scale,
                    CASE WHEN p.""notnull"" OR p.pk > 0 THEN 0 ELSE 1 END AS isnullable, CASE WHEN p.pk > 0 AND m.sql LIKE '%AUTOINCREMENT%' THEN 128 ELSE 0 END AS status, 0 AS iscomputed,
                    CASE WHEN p.pk > 0 AND m.sql LIKE '%AUTOINCREMENT%' THEN 1 ELSE 0 END AS colstat, 0 AS cdefault, 0 AS domain, 0 AS number, 0 AS typestat,
                    tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'prec') AS xprec, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'scale') AS xscale
                    FROM ({UserObjects}) m JOIN pragma_table_info(m.name) p WHERE m.t IN ('U','V')",
                ["sys_columns"] = $@"SELECT tsql_objid(m.name) AS object_id, p.name AS name, p.cid + 1 AS column_id, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'xtype') AS system_type_id, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'xtype') AS user_type_id,
                    tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'length') AS max_length, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'prec') AS precision, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'scale') AS scale,
                    CASE WHEN p.""notnull"" OR p.pk > 0 THEN 0 ELSE 1 END AS is_nullable, CASE WHEN p.pk > 0 AND m.sql LIKE '%AUTOINCREMENT%' THEN 1 ELSE 0 END AS is_identity, 0 AS is_computed
                    FROM ({UserObjects}) m JOIN pragma_table_info(m.name) p WHERE m.t IN ('U','V')",
                ["sys_identity_columns"] = "SELECT * FROM (@@sys_columns@@) WHERE is_identity = 1",
                ["sys_indexes"] = @"SELECT tsql_objid(tbl_name) AS object_id, name, rowid AS index_id, 2 AS type, CASE WHEN sql LIKE 'CREATE UNIQUE%' THEN 1 ELSE 0 END AS is_unique, CASE WHEN name LIKE 'sqlite!_autoindex%' ESCAPE '!' THEN 1 ELSE 0 END AS is_primary_key FROM main.sqlite_master WHERE type = 'index'",
                ["sysindexes"] = "SELECT tsql_objid(m.tbl_name) AS id, m.name, m.rowid AS indid, (SELECT count(*) FROM pragma_index_info(m.name)) AS keycnt FROM main.sqlite_master m WHERE m.type = 'index'",
                ["sysindexkeys"] = "SELECT tsql_objid(m.tbl_name) AS id, m.rowid AS indid, i.cid + 1 AS colid, i.seqno + 1 AS keyno FROM main.sqlite_master m JOIN pragma_index_info(m.name) i WHERE m.type = 'index'",
                ["sys_check_constraints"] = "SELECT NULL AS name, NULL AS object_id, NULL AS parent_object_id, NULL AS parent_column_id, NULL AS definition WHERE 0",
                ["sys_parameters"] = @"SELECT tsql_objid(p.name) AS object_id, json_extract(j.value, '$.name') AS name, json_extract(j.value, '$.id') AS parameter_id,
                    tsql_typeinfo(json_extract(j.value, '$.type'), 'xtype') AS system_type_id, tsql_typeinfo(json_extract(j.value, '$.type'), 'xtype') AS user_type_id,
                    tsql_typeinfo(json_extract(j.value, '$.type'), 'length') AS max_length, tsql_typeinfo(json_extract(j.value, '$.type'), 'prec') AS precision,
                    tsql_typeinfo(json_extract(j.value, '$.type'), 'scale') AS scale, json_extract(j.value, '$.out') AS is_output, 0 AS has_default_value
                    FROM main.__tsql_procs p, json_each(tsql_params_json(p.name)) j WHERE p.type IN ('P','FN')",
                ["information_schema_key_column_usage"] = $@"SELECT 'master' AS CONSTRAINT_CATALOG, 'dbo' AS CONSTRAINT_SCHEMA, 'PK_' || m.name AS CONSTRAINT_NAME, 'master' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA,
                    m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.pk AS ORDINAL_POSITION FROM ({UserObjects}) m JOIN pragma_table_info(m.name) p WHERE m.t = 'U' AND p.pk > 0",
                ["sys_foreign_keys"] = "SELECT NULL AS name, NULL AS object_id, NULL AS parent_object_id, NULL AS referenced_object_id WHERE 0",
                ["sys_default_constraints"] = "SELECT NULL AS name, NULL AS object_id, NULL AS parent_object_id, NULL AS parent_column_id, NULL AS definition WHERE 0",
                ["sys_key_constraints"] = "SELECT NULL AS name, NULL AS object_id, NULL AS parent_object_id, NULL AS type WHERE 0",
                ["sys_triggers"] = "SELECT name, object_id, 0 AS parent_id FROM (@@sys_objects@@) WHERE type = 'TR'",
                ["sys_databases"] = "SELECT 'master' AS name, 1 AS database_id",
                ["sysdatabases"] = "SELECT 'master' AS name, 1 AS dbid",
                ["information_schema_tables"] = $"SELECT 'master' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE t WHEN 'U' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM ({UserObjects}) WHERE t IN ('U','V')",
                ["information_schema_columns"] = $@"SELECT 'master' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT,
                    CASE WHEN p.""notnull"" OR p.pk > 0 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, CASE WHEN tsql_coltype(m.name, p.name, p.type) = 'INTEGER' THEN 'int' ELSE tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'name') END AS DATA_TYPE,
                    tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'charlen') AS CHARACTER_MAXIMUM_LENGTH, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'numprec') AS NUMERIC_PRECISION, tsql_typeinfo(tsql_coltype(m.name, p.name, p.type), 'numscale') AS NUMERIC_SCALE
                    FROM ({UserObjects}) m JOIN pragma_table_info(m.name) p WHERE m.t IN ('U','V')",
                ["information_schema_routines"] = "SELECT 'master' AS ROUTINE_CATALOG, 'dbo' AS ROUTINE_SCHEMA, name AS ROUTINE_NAME, CASE type WHEN 'P' THEN 'PROCEDURE' ELSE 'FUNCTION' END AS ROUTINE_TYPE, definition AS ROUTINE_DEFINITION FROM main.__tsql_procs WHERE type IN ('P','FN')",
                ["information_schema_views"] = "SELECT 'master' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, sql AS VIEW_DEFINITION FROM main.sqlite_master WHERE type = 'view'",
            };
            foreach (var k in views.Keys.ToList())
                views[k] = views[k].Replace("@@sys_objects@@", views["sys_objects"]).Replace("@@sys_columns@@", views["sys_columns"]);
            if (Names.Count == 0) { Defs = views; Names = new HashSet<string>(views.Keys, StringComparer.OrdinalIgnoreCase); }
            foreach (var kv in views) s.Exec("CREATE TEMP VIEW IF NOT EXISTS " + Gen.Q(kv.Key) + " AS " + kv.Value);
        }
    }
}
