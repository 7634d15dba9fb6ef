/*
 * Wraps one run of an external converter process that writes an image of a URL to a given path.
 * Run starts the process and begins draining its output streams. The owner then polls Completed
 * until it reports true, after which Success and ErrorMessage hold the result. Dispose kills the
 * process if it is still running.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SysaRio
{
    /// <summary>
    /// Simple object to convert the url to image and will suport being checked
    /// </summary>
    public class ConvertItem : IDisposable
    {
        #region Standard Props
        DateTime mStartTime;
        public DateTime StartTime
        {
            get { return mStartTime; }
        }

        string mURL;
        string mOutputPath;
        public string OutputPath
        {
            get { return mOutputPath; }
        }

        /// <summary>
        /// Set by the owner so that jobs can be counted per client; nothing in this class reads it.
        /// </summary>
        private Guid callerID;
        public Guid CallerID
        {
            get { return callerID; }
            set { callerID = value; }
        }
        #endregion

        public bool Completed
        {
            get { return getCompleted(); }
        }

        string mError = "";
        public bool Success
        {
            get { return mSuccess; }
        }
        public string ErrorMessage
        {
            get { return mError; }
        }
        bool mSuccess = false;

        Process pr = null;
        Task<string> mErrorRead;
        public ConvertItem(string URL, string outputPath)
        {
            mURL = URL;
            mOutputPath = outputPath;
        }

        public void Run()
        {
            //Start the process
            mStartTime = DateTime.Now;
            pr = new Process();
            pr.StartInfo.FileName = "LorlevoHTMLConverter.exe";
            // Quotes in the URL become %22 and quotes in the output path are dropped, so neither
            // value can end its quoted argument early.
            pr.StartInfo.Arguments = "in=\"" + (mURL ?? "").Replace("\"", "%22") + "\" out=\"" + (mOutputPath ?? "").Replace("\"", "") + "\" wait=5000";
            pr.StartInfo.UseShellExecute = false;
            pr.StartInfo.CreateNoWindow = true;
            pr.StartInfo.ErrorDialog = true;
            pr.StartInfo.RedirectStandardOutput = true;
            pr.StartInfo.RedirectStandardError = true;
            pr.Start();
            // Standard output is read asynchronously with no handler, only to keep its pipe
            // drained so the child does not block. Standard error is collected whole for
            // ErrorMessage.
            pr.BeginOutputReadLine();
            mErrorRead = pr.StandardError.ReadToEndAsync();
        }

        /// <summary>
        /// Before Run, or when the process state cannot be read, the exception is caught and the
        /// item reports not done. Once the process has exited, it takes the collected standard
        /// error, sets Success from a zero exit code and drops the process reference.
        /// </summary>
        bool getCompleted()
        {
            try
            {
                if (!pr.HasExited) 
                    return false;
            }
            catch
            {
                return false;
            }


            //Pull the error
            mError = mErrorRead.Result;
            mSuccess = (pr.ExitCode == 0);
            pr = null;
            return true;

        }
        #region IDisposable Members

        public void Dispose()
        {
            if (pr != null)
            {
                try
                {
                    if (!pr.HasExited) pr.Kill();
                }
                catch { }
            }
        }

        #endregion
    }

}
