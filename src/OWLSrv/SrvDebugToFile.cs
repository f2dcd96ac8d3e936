/*
 * Writes trace text to a log file with timestamps and moves the file to a dated archive once it
 * passes a size cap. Start opens the file in append mode, writes a BEGIN banner, and, if a
 * listener was given, subscribes OnTrace to its MyTrace event. Stop unsubscribes, clears the
 * running flag and writes an END banner before closing. OnTrace and Stop share the writer under
 * _lockobj, so a rotation cannot run between a write and a close. Open and close failures come
 * back as false, while errors inside OnTrace are swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Vallator.QUANOMEX.OWLSrv
{
    //Clase que copia la información trazada sobre fichero
    class SrvDebugToFile : ISrvBase
    {
        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes. The size is checked after each write, so the file
        /// can end a little above this before it rotates.
        /// </summary>
        const Int32 MAX_FILE_SIZE = 1024 * 1024 * 20;  //20 MB
        /// <summary>
        /// When this many archives or more match the pattern, one is deleted before the new one is
        /// added. Once five exist, the count stays at five.
        /// </summary>
        const Int32 MAX_NUN_FILES = 5; //No mas ficheros de LOG

        /// <summary>
        /// Guards the writer during writes, rotation and the close in Stop.
        /// </summary>
        private readonly object _lockobj = new object();

        private bool _isRuning;

        private StreamWriter _stWriter;

        private string _debugFile;

        private string _sFileHeader;


        private TraceListnerBase _mytraceListener;

        public SrvDebugToFile(string fileName, string sFileHeader = null)
        {
            _mytraceListener = null;
            _debugFile = fileName;
            _sFileHeader = sFileHeader;
        }

        public SrvDebugToFile(TraceListnerBase listner, string fileName, string sFileHeader = null)
        {
            _mytraceListener = listner;
            _debugFile = fileName;
            _sFileHeader = sFileHeader;
        }

        public bool Start()
        {
            if (!OpenFile()) return false;
            _isRuning = true;
            // The handler is attached only after the file is open and the flag is set, so the
            // first callback finds a writer ready.
            if (_mytraceListener != null) _mytraceListener.MyTrace += new TraceListnerBase.ChangeHandlerMyTrace(OnTrace);
            return true;
        }

        bool OpenFile()
        {
            try
            {
                if (!File.Exists(_debugFile))
                {
                    // Creates an empty file first if none exists. FileShare.Read lets other
                    // processes read the log while it is being written.
                    FileStream fic = new FileStream(_debugFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                    fic.Close();
                }

                FileInfo fileInfo = new FileInfo(_debugFile);
                _stWriter = new StreamWriter(fileInfo.Open(FileMode.Append, FileAccess.Write, FileShare.Read));
                // AutoFlush keeps the on-disk length current after every write, which the size
                // check in OnTrace relies on.
                _stWriter.AutoFlush = true;
                _stWriter.Write(System.Environment.NewLine + "********************************************************************" + System.Environment.NewLine);
                _stWriter.Write("    BEGIN DEBUG " + (_sFileHeader != null ? _sFileHeader : "") + "--> " + FormatTime(DateTime.Now));
                _stWriter.Write(System.Environment.NewLine + "********************************************************************" + System.Environment.NewLine);
                _stWriter.Flush();

                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        public void OnTrace(string txt)
        {
            try
            {
                if (!_isRuning) return;
                // Empty text is skipped. Null text passes this check, then fails in Insert and is
                // swallowed by the outer catch.
                if (txt == string.Empty) return;
                // No newline is added here, so the caller must supply its own line breaks.
                txt = txt.Insert(0, FormatTime(DateTime.Now) + " - ");

                lock (_lockobj)
                {
                    _stWriter.Write(txt);

                    FileInfo finfo = new FileInfo(_debugFile);
                    if (finfo.Length > MAX_FILE_SIZE)
                    {
                        CloseFile();
                        try
                        {
                            //Rotar los ficheros de log
                            string sname = Path.GetFileNameWithoutExtension(_debugFile);
                            string sdir = Path.GetDirectoryName(Path.GetFullPath(_debugFile));
                            string sext = Path.GetExtension(_debugFile);

                            string[] files = Directory.GetFiles(sdir, sname + "_*" + sext);
                            if (files != null)
                            {
                                // The yyyyMMdd_HHmmss suffix makes name order match time order, so
                                // files[0] is the oldest archive.
                                Array.Sort(files);
                                if (files.Length >= MAX_NUN_FILES)
                                {
                                    File.Delete(files[0]);
                                }
                            }

                            //Mover el fichero
                            string sdestino = Path.Combine(sdir, sname + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + sext);
                            // Two rotations in the same second produce the same name, and the
                            // earlier archive is replaced.
                            if (File.Exists(sdestino)) File.Delete(sdestino);
                            File.Move(_debugFile, sdestino);
                        }
                        catch (Exception)
                        {
                        }

                        // Reopens at the original path with a new BEGIN banner. If the move
                        // failed, this appends to the same oversized file.
                        OpenFile();
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        string FormatTime(DateTime dt)
        {
            // Day-first date with a 24-hour clock.
            return dt.ToString("dd-MM-yyyy HH:mm:ss");
        }

        public bool IsRunning()
        {
            return _isRuning;
        }

        public bool Stop()
        {
            // A new delegate with the same target and method still removes the earlier
            // subscription.
            if (_mytraceListener != null) _mytraceListener.MyTrace -= new TraceListnerBase.ChangeHandlerMyTrace(OnTrace);
            _isRuning = false;
            // Waits for any write or rotation in progress before closing.
            lock (_lockobj)
                return CloseFile();
        }

        bool CloseFile()
        {
            try
            {
                // The writer is null if Start never opened the file.
                if (_stWriter != null)
                {
                    _stWriter.Write(System.Environment.NewLine + "********************************************************************" + System.Environment.NewLine);
                    _stWriter.Write("    END DEBUG --> " + FormatTime(DateTime.Now));
                    _stWriter.Write(System.Environment.NewLine + "********************************************************************" + System.Environment.NewLine);
                    _stWriter.Flush();
                    _stWriter.Close();
                }

                return true;
            }
            catch (Exception)
            {

                return false;
            }

        }
    }
}
