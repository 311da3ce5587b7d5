// Stand-in for the maker's tracing library, the tracing namespace of ProdRepo.cs and
// ProdStorageAdapter.cs: tracers that write through System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace DOKuStar.Diagnostics.Tracing
{
    public interface ITrace
    {
        void WriteFinest(string message, Exception exception = null);
        void WriteFine(string message, Exception exception = null);
        void WriteError(string message, Exception exception);
    }

    public static class TraceManager
    {
        public static ITrace GetTracer(Type type)
        {
            return new Tracer(type.FullName);
        }

        private class Tracer : ITrace
        {
            private readonly string category;

            public Tracer(string category) { this.category = category; }

            public void WriteFinest(string message, Exception exception = null) { Write("FINEST", message, exception); }
            public void WriteFine(string message, Exception exception = null) { Write("FINE", message, exception); }
            public void WriteError(string message, Exception exception) { Write("ERROR", message, exception); }

            private void Write(string level, string message, Exception exception)
            {
                Trace.WriteLine(level + " " + message + (exception == null ? "" : Environment.NewLine + exception), category);
            }
        }
    }
}
