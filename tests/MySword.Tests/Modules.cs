using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using NUnit.Framework;

namespace MySword.Tests
{
    public record Topic(int Id, string Subject, object Data, string ContentType = null, int Hidden = 0);

    // Test helpers: TheWord modules made on the spot, the programs' settings file and the outputs' rows.
    [SetUpFixture]
    public class Modules
    {
        static readonly string settingsFile = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        static string defaultSettings;

        [OneTimeSetUp]
        public void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            defaultSettings = File.ReadAllText(settingsFile);
        }

        // config holds name=value lines; a topic's Data is a string or bytes
        public static string Create(string file, string config, params Topic[] topics)
        {
            using var connection = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            connection.Open();
            Execute(connection, "create table config(name text, value text); create table topics(id integer primary key, subject text, rel_order integer);" +
                "create table content(topic_id integer, data blob, content_type text); create table topics_flags(id integer, hidden integer)");
            foreach (var line in config.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = line.IndexOf('=');
                Execute(connection, "insert into config values(@p0, @p1)", line.Substring(0, equals), line.Substring(equals + 1));
            }
            foreach (var topic in topics)
            {
                Execute(connection, "insert into topics values(@p0, @p1, @p0)", topic.Id, topic.Subject);
                Execute(connection, "insert into content values(@p0, @p1, @p2)", topic.Id, topic.Data, topic.ContentType);
                Execute(connection, "insert into topics_flags values(@p0, @p1)", topic.Id, topic.Hidden);
            }
            return file;
        }

        static void Execute(SqliteConnection connection, string sql, params object[] values)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            command.ExecuteNonQuery();
        }

        public static List<object[]> Rows(string file, string sql)
        {
            using var connection = new SqliteConnection("Data Source=" + file + ";Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        // the programs read appsettings.json from their own folder, which for the tests is this one
        public static void Settings(Action<JsonNode> change)
        {
            var settings = JsonNode.Parse(defaultSettings);
            change(settings);
            File.WriteAllText(settingsFile, settings.ToJsonString());
        }

        public static void DefaultSettings()
        {
            File.WriteAllText(settingsFile, defaultSettings);
        }
    }

    // each test gets a folder of its own, and the default settings back after it
    public abstract class ModuleTests
    {
        protected string folder;

        [SetUp]
        public void NewFolder()
        {
            folder = Path.Combine(Path.GetTempPath(), "mysword.tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        [TearDown]
        public void DefaultSettings()
        {
            Modules.DefaultSettings();
        }
    }
}
