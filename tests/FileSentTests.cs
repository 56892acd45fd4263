/*
 * Runs the file-registering service as a child process against a real MySQL database and checks
 * what it writes. Each test gets a fresh object, so the constructor resets the tables and a new
 * temporary folder becomes the service's working directory. Drop places input files there and
 * returns the row each should produce. Start launches the service, WaitFor polls until rows or
 * logs appear, and Rows reads the table back in a sorted, comparable form. Dispose stops the
 * service before deleting the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using Xunit;

namespace file_sent.Tests
{
    // One class, so that the tests, which share the database, run one after another.
    public class FileSentTests : IDisposable
    {
        /// <summary>
        /// Comes from the environment, and Start hands it to the child under the same variable
        /// name.
        /// </summary>
        static readonly string ConnStr = Environment.GetEnvironmentVariable("FILE_SENT_CONNSTR");
        readonly string dir = Directory.CreateTempSubdirectory("file_sent").FullName;
        Process service;

        public FileSentTests()
        {
            // Runs before every test, so each starts with an empty file_sent and the same two
            // users, ids 7 and 9.
            Sql("DELETE FROM file_sent; DELETE FROM user_info; INSERT INTO user_info (user_id, user_name) VALUES (7, 'alice'), (9, 'bob')");
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and waiting for exit lets the folder be
            // deleted while nothing still holds it.
            service?.Kill(true);
            service?.WaitForExit();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Service_registers_each_new_file_once_for_its_user()
        {
            var expected = new List<string>
            {
                Drop(@"C:\FtpFolder\subtitle\transfiles/alice/a.wav", "7", "subtitle", "语音识别"),
                Drop(@"C:\FtpFolder\multilang_txt\transfiles/bob/b.mp3", "9", "multilang_txt", "语音识别/hy-mt2-pro"),
                Drop(@"C:\FtpFolder\multilang_subtitle\puncsrt/alice/c.srt", "7", "multilang_subtitle", "hy-mt2-pro"),
                Drop(@"C:\FtpFolder\multilang_txt\txt/bob/d.txt", "9", "multilang_txt", "hy-mt2-pro"),
                Drop(@"C:\FtpFolder\txt\uploadfiles/alice/e.mp3", "7", "txt", "音频转码"),
                Drop(@"C:\FtpFolder\subtitle\uploadfiles/bob/g.wav", "9", "subtitle", "音频转码", withLang: false),
            };
            // The user carol is not seeded, so this file's row is left out of expected and only an
            // error log entry is looked for.
            string unknown = @"C:\FtpFolder\subtitle\transfiles/carol/f.wav";
            Drop(unknown, "", "", "");
            // Rows sorts ordinally too, so the lists compare equal whatever order the rows were
            // inserted in.
            expected.Sort(StringComparer.Ordinal);

            Start(ConnStr);
            // WaitFor only shows the rows arrived; the long sleep after it gives later passes time
            // to add duplicates, which the equality check would then catch.
            Assert.True(WaitFor(() => Rows().Count >= expected.Count));
            Thread.Sleep(11000);

            Assert.Equal(expected, Rows());
            string log = File.ReadAllText(Path.Combine(dir, @"C:\FtpFolder\errorlog\errorlog1", "carol", "errorlog1.txt"));
            Assert.Contains("传入数据错误/" + unknown + "/数据有空项", log);
        }

        [Fact]
        public void Service_logs_an_unreachable_database_and_keeps_running()
        {
            // Binding port 0 makes the system pick a free port, and stopping the listener leaves
            // nothing there, so connecting to it fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Start($"server=127.0.0.1;port={port};database=usersql;user=root;password=");
            string log = Path.Combine(dir, @"C:\FtpFolder\errorlog\generalerrorlog.txt");
            // Two matching lines mean the failure was logged on more than one pass, so the service
            // kept looping rather than stopping.
            Assert.True(WaitFor(() => File.Exists(log) && File.ReadLines(log).Count(line => line.Contains("/1042/")) >= 2));

            Assert.False(service.HasExited);
            foreach (string folder in new[] { @"subtitle\transfiles", @"txt\transfiles", @"multilang_subtitle\transfiles",
                @"multilang_txt\transfiles", @"multilang_subtitle\puncsrt", @"multilang_txt\txt", @"subtitle\uploadfiles",
                @"multilang_subtitle\uploadfiles", @"txt\uploadfiles", @"multilang_txt\uploadfiles", @"errorlog\errorlog1" })
            {
                Assert.True(Directory.Exists(Path.Combine(dir, @"C:\FtpFolder\" + folder)), folder);
            }
        }

        [Fact]
        public void Service_registers_nothing_when_the_file_list_cannot_be_read()
        {
            // The writer user can read users and insert rows but cannot read file_sent, so any
            // step that lists registered files fails.
            Sql("CREATE USER IF NOT EXISTS writer; GRANT SELECT ON usersql.user_info TO writer; GRANT INSERT ON usersql.file_sent TO writer");
            Drop(@"C:\FtpFolder\subtitle\transfiles/alice/a.wav", "7", "subtitle", "语音识别");

            Start(new MySqlConnectionStringBuilder(ConnStr) { UserID = "writer" }.ConnectionString);
            // The errorlog folder appearing shows the service has started; the sleep gives it time
            // for a pass.
            Assert.True(WaitFor(() => Directory.Exists(Path.Combine(dir, @"C:\FtpFolder\errorlog\errorlog1"))));
            Thread.Sleep(3000);

            Assert.False(File.Exists(Path.Combine(dir, @"C:\FtpFolder\errorlog\generalerrorlog.txt")));
            Assert.Empty(Rows());
            Assert.False(service.HasExited);
        }

        [Fact]
        public async Task Debasecheck_gives_the_user_id_of_a_known_name_only()
        {
            Assert.Equal("9", await File_sentdatamgt.Debasecheck(ConnStr, "bob"));
            Assert.Equal("", await File_sentdatamgt.Debasecheck(ConnStr, "carol"));
        }

        [Fact]
        public async Task Datainsert_inserts_a_full_row_and_logs_one_with_an_empty_field()
        {
            string errorlog = Path.Combine(dir, "errorlog1");
            await File_sentdatamgt.Datainsert(ConnStr, "alice", "in/alice/a.wav", "subtitle", "语音识别", "src=zh", "false", "false", 0, errorlog);
            await File_sentdatamgt.Datainsert(ConnStr, "alice", "in/alice/b.wav", "subtitle", "", "src=zh", "false", "false", 0, errorlog);

            // The row carries 7, so Datainsert stored the id it found for the name alice, not the
            // name itself.
            Assert.Equal(["in/alice/a.wav|7|subtitle|语音识别|src=zh|false|false|0"], Rows());
            Assert.Contains("传入数据错误/in/alice/b.wav/数据有空项", File.ReadAllText(Path.Combine(errorlog, "alice", "errorlog1.txt")));
        }

        // Puts an empty file and, with withLang, the lang.ini beside it in the working folder; returns the row it should get.
        string Drop(string file, string userId, string appName, string apiName, bool withLang = true)
        {
            string path = Path.Combine(dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            string lang = "";
            if (withLang)
            {
                // The file path is appended to the lang text so each file's api_set is unique, and
                // a lang.ini read from the wrong folder would not match.
                lang = "src=zh\ndst=en " + file;
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), "lang.ini"), lang);
            }
            // The row format follows the column order in Rows; without lang.ini the api_set part
            // is empty.
            return $"{file}|{userId}|{appName}|{apiName}|{lang}|false|false|0";
        }

        void Start(string connStr)
        {
            // Runs the assembly that holds File_sentdatamgt through dotnet, in the temporary
            // folder.
            var info = new ProcessStartInfo("dotnet", typeof(File_sentdatamgt).Assembly.Location) { WorkingDirectory = dir };
            info.Environment["FILE_SENT_CONNSTR"] = connStr;
            service = Process.Start(info);
        }

        static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 150 times at 200 ms, about 30 seconds, and then checks once more so the
            // result reflects the final state.
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            return condition();
        }

        static List<string> Rows()
        {
            var rows = new List<string>();
            using var conn = new MySqlConnection(ConnStr);
            conn.Open();
            var cmd = new MySqlCommand("SELECT filefullpath, user_info_user_id, app_name, api_name, api_set, issent, issuccess, token_consumption FROM file_sent", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Joins every column with '|' in the SELECT order, giving the same string shape
                // that Drop returns.
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            }
            rows.Sort(StringComparer.Ordinal);
            return rows;
        }

        static void Sql(string sql)
        {
            using var conn = new MySqlConnection(ConnStr);
            conn.Open();
            new MySqlCommand(sql, conn).ExecuteNonQuery();
        }
    }
}
