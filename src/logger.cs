using System;

namespace GTRestarter
{
    /// <summary>
    /// Appends timestamped lines to a monthly text file next to the executable; each write opens
    /// and closes the file, so no handle is held.
    /// </summary>
    public class logger
    {
        private String File = "Log";
        private String sBasePath = "";


        public logger()
        {
            // Uses the folder of the program's own assembly rather than the working directory, which
            // for a service is not the install folder, or the process module, which under Mono is the runtime.
            sBasePath = System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
        }

        public String time()
        {
            // Suffix like "-2024-03", so a new log file starts each month.
            return DateTime.Now.ToString("-yyyy-MM");
        }
        
        public void log(String Msg, bool bypass = false)
        {            
            Msg = Msg.Replace("\n", System.Environment.NewLine);
            // Both branches write the same line; the flag changes nothing.
            if (bypass == true)
            {
                Microsoft.VisualBasic.FileIO.FileSystem.WriteAllText((sBasePath + "\\" + this.File + time() + ".txt"), String.Format("[{0}] [{1}] {2}", DateTime.Now.ToString(), Msg, System.Environment.NewLine), true);
            }
            else
            {
                Microsoft.VisualBasic.FileIO.FileSystem.WriteAllText((sBasePath + "\\" + this.File + time() + ".txt"), String.Format("[{0}] [{1}] {2}", DateTime.Now.ToString(), Msg, System.Environment.NewLine), true); 
            }
        }

        public void log(String Msg, Exception e)
        {
           string sPath = sBasePath + "\\" + this.File + time() + ".txt";
            // Writes only the exception message, not its stack trace.
            Microsoft.VisualBasic.FileIO.FileSystem.WriteAllText(sPath, String.Format("[{0}] [{1}] ******{2}******[{0}] [{1}] {3}", DateTime.Now.ToString(), Msg, System.Environment.NewLine, e.Message), true);
        }
    }
}
