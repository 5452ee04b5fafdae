/*
 * Stand-in for the database access library (SolleRa.Sugar), on PostgreSQL through Npgsql and
 * linq2db. Host may carry a port ("localhost:5433"). EnableUnderline is kept in the settings only:
 * names are always used as the classes spell them.
 */
using LinqToDB;
using LinqToDB.Data;
using Npgsql;

namespace SolleRa.Sugar
{
    public class SqlSugarConfig
    {
        public string Host { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Database { get; set; } = string.Empty;
        public bool EnableUnderline { get; set; }
    }

    public class Sugar
    {
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _connectionString;
        private readonly DataOptions _options;

        public Sugar(SqlSugarConfig config)
        {
            _connectionString = new NpgsqlConnectionStringBuilder
            {
                Host = config.Host,
                Username = config.Username,
                Password = config.Password,
                Database = config.Database,
                Timeout = 3
            }.ConnectionString;
            _options = new DataOptions().UsePostgreSQL(_connectionString);
        }

        /// <summary>
        /// 打开数据库连接
        /// </summary>
        public DataConnection Open() => new DataConnection(_options);

        /// <summary>
        /// 测试数据库连接
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                using var connection = new NpgsqlConnection(_connectionString);
                connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn($"数据库连接失败：{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 创建不存在的数据表
        /// </summary>
        public void InitTables(IEnumerable<Type> types)
        {
            using var db = Open();
            var createTable = typeof(DataExtensions).GetMethods()
                .Single(m => m.Name == nameof(DataExtensions.CreateTable) && m.GetParameters().Length == 2);
            foreach (var type in types)
            {
                createTable.MakeGenericMethod(type).Invoke(null, [db, new CreateTableOptions(TableOptions: TableOptions.CreateIfNotExists)]);
            }
        }
    }
}
