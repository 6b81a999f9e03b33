// Starts a helper process and talks to it over its standard input and output (anonymous pipes).
using System;
using System.Diagnostics;
using System.IO;

namespace PELTELOR.ElreVia.Utilities
{
    public class SimpleAnonPipeIPCClient
    {
        /// <summary>
        /// Starts exePath with redirected stdin/stdout. traceErrors and traceComm are passed on as
        /// --trace-errors and --trace-comm; the helper traces to its stderr, which is the host's.
        /// </summary>
        public SimpleAnonPipeIPCClient(string exePath, bool traceErrors, bool traceComm)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exePath);
            psi.Arguments = ((traceErrors ? "--trace-errors " : "") + (traceComm ? "--trace-comm" : "")).Trim();
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            Process = Process.Start(psi);
            Reader = new BinaryReader(new PipeStream(Process.StandardOutput.BaseStream, Process));
            Writer = new BinaryWriter(new PipeStream(Process.StandardInput.BaseStream, Process));
        }

        public Process Process { get; private set; }

        public BinaryReader Reader { get; private set; }

        public BinaryWriter Writer { get; private set; }

        /// <summary>
        /// A pipe end. When it breaks because the helper died, it waits a moment for the helper to
        /// be reaped, so Process.HasExited is true by the time the caller sees the failure.
        /// </summary>
        private sealed class PipeStream : Stream
        {
            private readonly Stream _pipe;
            private readonly Process _process;

            internal PipeStream(Stream pipe, Process process) { _pipe = pipe; _process = process; }

            public override bool CanRead { get { return _pipe.CanRead; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return _pipe.CanWrite; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _pipe.Read(buffer, offset, count);
                if (n == 0 && count > 0)
                    _process.WaitForExit(2000);
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                try { _pipe.Write(buffer, offset, count); }
                catch (IOException) { _process.WaitForExit(2000); throw; }
            }

            public override void Flush()
            {
                try { _pipe.Flush(); }
                catch (IOException) { _process.WaitForExit(2000); throw; }
            }
        }
    }
}
