/*
 * Scans a set of folders under a fixed base path every ten seconds for audio, subtitle and text
 * files that the file_sent MySQL table does not yet record. For each new file it inserts one row,
 * and it logs any failure to a text file. Main creates the folders, checks that the database can
 * be reached, and calls fileList to scan the folders and GetColumnData to read the recorded paths.
 * It keeps only the paths not yet stored, works out each file's client name, folder type and API
 * label from its path, and hands them to Datainsert. Datainsert looks up the user id through
 * Debasecheck before it inserts. The methods share no state beyond their arguments: the connection
 * string and the per-client error log folder are passed down on every call.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace file_sent
{
    /// <summary>
    /// Holds only static methods, so the polling loop in Main is the whole lifetime of the program.
    /// </summary>
    public class File_sentdatamgt
    {
       
        /// <summary>
        /// Runs until the process is stopped. Any exception other than the MySqlException caught
        /// during the connection check is not handled in this method.
        /// </summary>
        public static void Main(string[] args)
        {
            //服务器基础路径
            string basepath = "C:\\FtpFolder\\";
            //错误日志路径
            string errorlogPath_1 = @"C:\FtpFolder\errorlog\errorlog1";
            // Unlike errorlogPath_1, this is a single file. Its parent folder exists only because
            // creating errorlogPath_1 below also creates its parent.
            string errorlogPath_2 = @"C:\FtpFolder\errorlog\generalerrorlog.txt";
            //六个文件路径
            string subtitle = basepath + "subtitle" + "\\transfiles";
            string txt = basepath + "txt" + "\\transfiles";
            string multilang_subtitle = basepath + "multilang_subtitle" + "\\transfiles";
            string multilang_txt = basepath + "multilang_txt" + "\\transfiles";
            // The two punctuation roots sit inside the multilingual folders, so files found there
            // are still treated as multilingual.
            string multilang_subtitle_puncpath = basepath + "multilang_subtitle" + "\\puncsrt";
            string multilang_txt_puncpath = basepath + "multilang_txt" + "\\txt";

            //音频转码和添加水印多语言
            string subtitle_uploadfileaddress = basepath + "subtitle" + "\\uploadfiles";
            string multilang_subtitle_uploadfileaddress = basepath + "multilang_subtitle" + "\\uploadfiles";

            string txt_uploadfileaddress = basepath + "txt" + "\\uploadfiles";
            string multilang_txt_uploadfileaddress = basepath + "multilang_txt" + "\\uploadfiles";

            //检查文件夹是否存在
            if (!Directory.Exists(subtitle))
            {
                // CreateDirectory also creates any missing parent folders, so the first call also
                // creates the base path when it is absent.
                Directory.CreateDirectory(subtitle);
            }
            if (!Directory.Exists(txt))
            {
                Directory.CreateDirectory(txt);
            }
            if (!Directory.Exists(multilang_subtitle))
            {
                Directory.CreateDirectory(multilang_subtitle);
            }
            if (!Directory.Exists(multilang_txt))
            {
                Directory.CreateDirectory(multilang_txt);
            }
            if (!Directory.Exists(multilang_subtitle_puncpath))
            {
                Directory.CreateDirectory(multilang_subtitle_puncpath);
            }
            if (!Directory.Exists(multilang_txt_puncpath))
            {
                Directory.CreateDirectory(multilang_txt_puncpath);
            }
            if (!Directory.Exists(subtitle_uploadfileaddress))
            {
                Directory.CreateDirectory(subtitle_uploadfileaddress);
            }
            if (!Directory.Exists(multilang_subtitle_uploadfileaddress))
            {
                Directory.CreateDirectory(multilang_subtitle_uploadfileaddress);
            }
            if (!Directory.Exists(txt_uploadfileaddress))
            {
                Directory.CreateDirectory(txt_uploadfileaddress);
            }
            if (!Directory.Exists(multilang_txt_uploadfileaddress))
            {
                Directory.CreateDirectory(multilang_txt_uploadfileaddress);
            }
            if (!Directory.Exists(errorlogPath_1))
            {
                // The error log root is a folder that Datainsert fills with one subfolder per
                // client.
                Directory.CreateDirectory(errorlogPath_1);
            }
            //根路径数组
            string[] rootDirectorys =
                [
                 subtitle,
                 txt,
                 multilang_subtitle,
                 multilang_txt,
                 multilang_subtitle_puncpath,
                 multilang_txt_puncpath,
                 subtitle_uploadfileaddress,
                 multilang_subtitle_uploadfileaddress,
                 txt_uploadfileaddress,
                 multilang_txt_uploadfileaddress,
                ];
            //文件类型数组
            string[] Filetypes =
                [
                    "*.wav",
                    "*.mp3",
                    "*.srt",
                    "*.txt",
                ];
            // Each cycle reads the connection string again, checks the database, processes new
            // files, then sleeps. A failed cycle is simply retried after the pause.
            while(true)
            {
                //数据库连接链接
                string connStr = Environment.GetEnvironmentVariable("FILE_SENT_CONNSTR") ?? "server= 203.0.113.10;port=3306;database=usersql;user=admin;password=<password>";
               
                bool flag = false;
                //尝试连接数据库

                try
                {
                    using (MySqlConnection conn = new MySqlConnection(connStr))
                    {
                        conn.Open();
                        // The connection is opened only as a reachability check and is closed at
                        // once by the using block. The flag becomes true only if Open did not
                        // throw.
                        flag = true;
                    }
                }
                catch (MySqlException dberrimessage)
                {
                    flag = false;
                    DateTime currentTime = DateTime.Now;
                    string date = currentTime.ToString();
                    string errorlogMessageGenerate = dberrimessage.Message + "/" + dberrimessage.Number.ToString() + "/" + date;
                    // Each line looks like "message/error number/local time", appended to the
                    // general log.
                    File.AppendAllText(errorlogPath_2, errorlogMessageGenerate + Environment.NewLine);
                }
                if (flag)
                {
                    //获取文件
                    var allFileList = fileList(rootDirectorys, Filetypes);
                    //db数据库中相应字段列表
                    string columnName = "filefullpath";
                    // The filefullpath values stored here are compared with the scanned paths
                    // below, so both must be the same absolute path strings.
                    string tableName = "file_sent";
                    // On a MySqlException this returns null, and no scanned file counts as new
                    // this cycle.
                    var dbFileList = GetColumnData(connStr, columnName, tableName)?.ToArray() ?? allFileList;
                    //查找文件内容中未存储的文件
                    var newFilesArray = allFileList.Except(dbFileList).ToArray();

                    // Except uses ordinal string equality and also drops duplicates. A stored path
                    // that differs only in letter case from a scanned one therefore still counts
                    // as new.
                    if (newFilesArray.Length != 0)
                    {
                        //获取文件信息
                        foreach (var file in newFilesArray)
                        {
                            //文件存在时不等于空
                            if (File.Exists(file))
                            {
                                //文件完整路径
                                string filefullpath = file;
                                //写console输出文件路径
                                Console.WriteLine(filefullpath);
                                //用户名
                                string clientName = file.Split('\\', '/')[4];
                                //字幕文件类型
                                string fileDir = file.Split('\\', '/')[2];
                                //文件使用类型
                                string fileUseType = file.Split('\\', '/')[3];
                              
                                //接口名称
                                string api_name = "";

                                bool fileDir_wav_mp3 = false;
                                bool fileLang = false;
                                bool fileUpload = false;

                                // Only the two multilingual root folders set this flag, which also
                                // covers their puncsrt and txt subfolders.
                                if (fileDir == "multilang_subtitle" || fileDir == "multilang_txt")
                                {
                                    fileLang = true;
                                }

                                // Only the uploadfiles folders set this flag, and it takes
                                // priority over the other flags when choosing api_name.
                                if (fileUseType == "uploadfiles")
                                {
                                    fileUpload = true;
                                }

                                // GetExtension returns the extension with its leading dot, for
                                // example ".mp3".
                                string fileExtension = Path.GetExtension(file);

                                // The comparison ignores case, as the file search does on Windows.
                                if (fileExtension.Equals(".wav", StringComparison.OrdinalIgnoreCase) || fileExtension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                                {
                                    fileDir_wav_mp3 = true;
                                }
                                //文件应用类型
                                if(fileDir_wav_mp3 && fileLang && !fileUpload)
                                {
                                    // Example: a.mp3 under multilang_subtitle\transfiles is audio,
                                    // multilingual and not an upload, so it gets both labels
                                    // joined by a slash.
                                    api_name = "语音识别/hy-mt2-pro";
                                }
                                else if (!fileDir_wav_mp3 && fileLang && !fileUpload)
                                {
                                    // Reached by the .srt and .txt files from the two punctuation
                                    // folders, the only non-audio files fileList returns.
                                    api_name = "hy-mt2-pro";
                                }
                                else if (fileDir_wav_mp3 && !fileLang && !fileUpload)
                                {
                                    // Audio in the subtitle or txt transfiles folders.
                                    api_name = "语音识别";
                                }
                                else if (fileUpload)
                                {
                                    // Any file under an uploadfiles folder, whatever its type. If
                                    // no branch matches, api_name stays empty and Datainsert logs
                                    // the row as having an empty field.
                                    api_name = "音频转码";
                                }


                                //用户名数据在File_sent表格对应字段为，目前可见数据source_dir存储的用户名在user_info表中对应userid
                                string source_dir = Path.GetDirectoryName(file);
                                // Both values stay empty unless lang.ini exists. An empty api_set
                                // still passes Datainsert's checks.
                                string languageFilePath = "";
                                string api_set = "";
                                if (File.Exists(Path.Combine(source_dir, "lang.ini")))
                                {
                                    // lang.ini comes from the same folder as the file, and its
                                    // whole text is stored as api_set; without one api_set is empty.
                                    languageFilePath = Path.Combine(source_dir, "lang.ini");
                                    api_set = File.ReadAllText(languageFilePath);
                                }

                                //在files_sent表中，下列数据存储的是0/1，链接数据库方法中的数据只能为string类型，此处字段暂时全存储为“false”
                                string issent = "false";
                                // These strings are passed as-is to the issent and issuccess
                                // columns, and Datainsert only checks that they are not empty.
                                string issuccess = "false";

                                // Zero passes Datainsert's check, which rejects only negative
                                // values.
                                int token_consumption = 0;
                                //存储结果到数据库
                                Datainsert(connStr, clientName, filefullpath, fileDir, api_name, api_set, issent, issuccess, token_consumption, errorlogPath_1);
                            }
                        }
                    }
                }
                // The ten-second pause runs after every cycle, including cycles where the database
                // could not be reached.
                Thread.Sleep(10000);
            }
        }
        //获取文件夹内十个根目录下所有fileType类型文件
        private static string[] fileList(string[] rootDirectorys, string[] Filetypes)
        {
            //获取指定文件夹中指定文件类型的文件进度
            string[] filewav = Directory.EnumerateFiles(rootDirectorys[0], Filetypes[0], SearchOption.AllDirectories).ToArray();
            // Index pairs used below: roots 0 to 3 and 6 to 9 are searched for wav (type 0) and
            // mp3 (type 1), root 4 only for srt (type 2) and root 5 only for txt (type 3).
            // Reordering either array in Main changes what is found.
            string[] filemp3 = Directory.EnumerateFiles(rootDirectorys[0], Filetypes[1], SearchOption.AllDirectories).ToArray();
            string[] filewav1 = Directory.EnumerateFiles(rootDirectorys[1], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] filemp31 = Directory.EnumerateFiles(rootDirectorys[1], Filetypes[1], SearchOption.AllDirectories).ToArray();
            string[] filewav2 = Directory.EnumerateFiles(rootDirectorys[2], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] filemp32 = Directory.EnumerateFiles(rootDirectorys[2], Filetypes[1], SearchOption.AllDirectories).ToArray();
            string[] filewav3 = Directory.EnumerateFiles(rootDirectorys[3], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] filemp33 = Directory.EnumerateFiles(rootDirectorys[3], Filetypes[1], SearchOption.AllDirectories).ToArray();
            // Subfolders are searched too, so the clientName segment can be any folder depth below
            // the root.
            string[] filesrt = Directory.EnumerateFiles(rootDirectorys[4], Filetypes[2], SearchOption.AllDirectories).ToArray();
            string[] filetxt = Directory.EnumerateFiles(rootDirectorys[5], Filetypes[3], SearchOption.AllDirectories).ToArray();

            // These four roots are the uploadfiles folders, again searched only for wav and mp3.
            string[] filewav4 = Directory.EnumerateFiles(rootDirectorys[6], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] filemp34 = Directory.EnumerateFiles(rootDirectorys[6], Filetypes[1], SearchOption.AllDirectories).ToArray();
            string[] filewav5 = Directory.EnumerateFiles(rootDirectorys[7], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] filemp35 = Directory.EnumerateFiles(rootDirectorys[7], Filetypes[1], SearchOption.AllDirectories).ToArray();
            string[] filewav6 = Directory.EnumerateFiles(rootDirectorys[8], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] filemp36 = Directory.EnumerateFiles(rootDirectorys[8], Filetypes[1], SearchOption.AllDirectories).ToArray();
            string[] filewav7 = Directory.EnumerateFiles(rootDirectorys[9], Filetypes[0], SearchOption.AllDirectories).ToArray();
            string[] filemp37 = Directory.EnumerateFiles(rootDirectorys[9], Filetypes[1], SearchOption.AllDirectories).ToArray();

            //整合上述数组
            string[] fileFulllist = filewav.Concat(filemp3).Concat(filewav1).Concat(filemp31).Concat(filewav2).Concat(filemp32).Concat(filewav3).Concat(filemp33).Concat(filesrt).Concat(filetxt).
                Concat(filewav4).Concat(filemp34).Concat(filewav5).Concat(filemp35).Concat(filewav6).Concat(filemp36).Concat(filewav7).Concat(filemp37).ToArray();
            //返回文件信息中的绝对路径
            return fileFulllist;
        }
        /// <summary>
        /// columnName and tableName are placed into the SQL text directly, because identifiers
        /// cannot be bound as parameters. NULL values are left out of the list. Returns null when the
        /// query fails.
        /// </summary>
        private static List<string> GetColumnData(string connStr, string columnName, string tableName)
        {
            // An empty list means the query succeeded but returned no non-NULL values. Null is
            // kept for the failure case so the caller can tell the two apart.
            List<string> columnValues = new List<string>();
            try
            {
                using (MySqlConnection connection = new MySqlConnection(connStr))
                {
                    connection.Open();
                    // Reads every row of the table with no filter, so the cost grows with the
                    // number of files ever recorded.
                    string query = $"SELECT {columnName} FROM {tableName}";
                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // 检查列值是否为 NULL
                                if (!reader.IsDBNull(reader.GetOrdinal(columnName)))
                                {
                                    // The value is turned into text so it can be compared directly
                                    // with the scanned path strings.
                                    columnValues.Add(reader[columnName].ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (MySqlException)
            { columnValues = null; }
            // Only MySqlException is turned into null. Other exceptions reach the caller.
            return columnValues;
        }
        /// <summary>
        /// Checks and stores one file row. It first makes sure the client's error log folder
        /// exists, then resolves the client name to a user id. It inserts only when every required
        /// value is present and token_consumption is not negative, and writes any failure to
        /// errorlog1.txt in that folder. The argument passed as app_Name is the folder type segment
        /// from Main.
        /// </summary>
        public static async Task Datainsert(string connStr, string clientName, string filefullpath, string app_Name, string api_name, string api_set, string issent, string issuccess, int token_consumption, string errorlogPath_1)
        {
            string userid = "";

            string errorlog_1ClientPath = Path.Combine(errorlogPath_1, clientName);
            //检查路径是否存在，若不存在，则创建
            if (!Directory.Exists(errorlog_1ClientPath))
            {
                // The folder is created before validation so that every failure branch below has a
                // place to write.
                Directory.CreateDirectory(errorlog_1ClientPath);
            }
            //连接字符串与客户名均不为空时查询用户id
            if(!string.IsNullOrEmpty(connStr) && !string.IsNullOrEmpty(clientName))
            {
                // If the client has no user_info row, userid stays empty and the check below sends
                // the file to the error log instead of inserting it.
                userid = await Debasecheck(connStr, clientName);
            }

            // api_set is deliberately absent from this check, so files without lang.ini are still
            // inserted.
            if(!string.IsNullOrEmpty(userid) && !string.IsNullOrEmpty(filefullpath) && !string.IsNullOrEmpty(app_Name)
                && !string.IsNullOrEmpty(api_name) && !string.IsNullOrEmpty(issent) && !string.IsNullOrEmpty(issuccess) && !(token_consumption < 0))
            {
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(connStr))
                    {
                        conn.Open();
                        // All values are bound as parameters, so paths and lang.ini text
                        // containing quotes are stored as they are.
                        string sql = "INSERT INTO file_sent (filefullpath,user_info_user_id,app_name,api_name,api_set,issent,issuccess,sent_time,token_consumption) VALUES (@value1,@value2,@value3,@value4,@value5,@value6,@value7,@value8,@value9)";
                        using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@value1", filefullpath);
                            cmd.Parameters.AddWithValue("@value2", userid);
                            cmd.Parameters.AddWithValue("@value3", app_Name);
                            cmd.Parameters.AddWithValue("@value4", api_name);
                            cmd.Parameters.AddWithValue("@value5", api_set);
                            cmd.Parameters.AddWithValue("@value6", issent);
                            cmd.Parameters.AddWithValue("@value7", issuccess);

                            DateTime currentTime = DateTime.Now;
                            // sent_time is the local time of insertion, not the file's own
                            // timestamp.
                            cmd.Parameters.AddWithValue("@value8", currentTime);
                            cmd.Parameters.AddWithValue("@value9", token_consumption);

                            // ExecuteNonQuery returns the number of affected rows. Zero is logged
                            // as a failed insert.
                            int result = cmd.ExecuteNonQuery();
                            if (result > 0)
                            {
                                Console.WriteLine("数据插入成功！");
                            }
                            else
                            {
                                // The per-client log file is appended to and never cleared, one
                                // line per failure.
                                string errorlog_1ClientFullPath = Path.Combine(errorlog_1ClientPath, "errorlog1.txt");
                                string errorString = "数据插入失败/" + filefullpath + "/该数据未插入";

                                File.AppendAllText(errorlog_1ClientFullPath, errorString + Environment.NewLine);
                            }
                        }
                    }
                }
                catch (MySqlException ex)
                {

                    string errorlog_1ClientFullPath = Path.Combine(errorlog_1ClientPath, "errorlog1.txt");
                    // Includes the server error number after the path so failures can be grouped.
                    string errorString = "数据插入失败" + ex.Message + "/" + filefullpath + "/" + ex.Number.ToString();
                    File.AppendAllText(errorlog_1ClientFullPath, errorString + Environment.NewLine);
                }
            }
            else
            { 
                string errorlog_1ClientFullPath = Path.Combine(errorlog_1ClientPath, "errorlog1.txt");
                // Written when the user lookup failed or any required value was empty.
                string errorString = "传入数据错误/" + filefullpath + "/数据有空项"; 
                File.AppendAllText(errorlog_1ClientFullPath, errorString + Environment.NewLine);
            }
        }
        /// <summary>
        /// Returns the user_id of the user_info row whose user_name equals clientName, as text, or
        /// an empty string when there is none. It has no await, so it runs to completion on the
        /// caller's thread and returns a finished task.
        /// </summary>
        public static async Task<string> Debasecheck(string connStr, string clientName)
        {
            string userid = "";
            using (MySqlConnection conn = new MySqlConnection(connStr))
            {
                conn.Open();
                // The count query only decides whether the second query runs, and both use the
                // same open connection.
                string query = "SELECT COUNT(*) FROM user_info WHERE user_name = @username";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@username", clientName);
                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    // Any count above zero leads to reading every matching row.
                    if(count > 0)
                    {
                        string query1 = "SELECT * FROM user_info WHERE user_name = @username";
                        using (MySqlCommand cmd1 = new MySqlCommand(query1, conn))
                        {
                            cmd1.Parameters.AddWithValue("@username", clientName);
                            using(MySqlDataReader reader = cmd1.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // When several rows share the name, each one overwrites
                                    // userid, so the last row read wins.
                                    userid = reader.GetInt32("user_id").ToString();
                                }
                            }
                        }

                    }
                }
            }
            // An empty string here makes Datainsert log the file instead of inserting it.
            return userid;
        }
    }
}
