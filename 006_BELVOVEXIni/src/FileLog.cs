using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace BELVOVEX.Ini
{
    public class FileLog
    {
        /// <summary>
        /// Создает переменную для работы с файлом журнала
        /// </summary>
        /// <param name="filename">Имя файла (если без полного пути, заданный файл создаётся в директории запущенного приложения)</param>
        public FileLog(string filename)
        {
            // A relative name is placed beside the executing assembly.
            if (!Path.IsPathRooted(filename))                                             // если указано без полного пути
            {                                                                             // то в папке приложения
                filename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);
                this.filename = filename;
            }
            else
                this.filename = filename;                                 // если указано с полным путем, то там и создаётся
        }

        /// <summary>
        /// Записывает строку в файл журнала
        /// </summary>
        /// <param name="s">Строка для записи</param>
        public void Write(string s)
        {
            // Splitting on '\r' and '\n' separately turns "\r\n" into an empty element; the blank
            // check below drops those.
            string[] strs = s.Split("\r\n".ToCharArray()); // если в строке содержится перевод строки, нужно ее вывести по всем правилам
            StreamWriter sw = new StreamWriter(filename, true, Encoding.Default);
            try
            {
                // The first part gets the timestamp; later lines are indented with spaces and a
                // tab so they line up under the message column.
                sw.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss") + "\t" + strs[0]);
                for (int i = 1; i < strs.Length; i++)
                    if (strs[i].Trim() != "")
                        sw.WriteLine("                   \t" + strs[i]);
            }
            catch
            { }
            finally
            {
                sw.Close();
            }
        }

        private string filename = "";
    }
}
