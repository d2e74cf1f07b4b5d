/*
 * Holds a message with its type; building an ERROR message also appends an "Error : " line to the
 * named file.
 */
using System.IO;

namespace FWupdaterLibrary
{
    public class FW_updater_message
    {
        public const int ERROR = 0;
        public const int MESSAGE = 1;
        /// <summary>
        /// WNG equals ERROR and INF equals MESSAGE, so a warning is written to the file like an
        /// error.
        /// </summary>
        public const int WNG = ERROR;
        public const int INF = MESSAGE;

        public int message_type;
        public string message;
        public FW_updater_message(int i, string st, string file_name)
        {
            if (i == ERROR)
            {
                message_type = ERROR;
                File.AppendAllText(file_name, "Error : " + st + "\r\n");
            }
            else
            { message_type = MESSAGE; }

            message = st;
        }
    }
}
