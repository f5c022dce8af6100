/*
 * ConsoleWriter is a TextWriter that raises WriteEvent for each Write(string) and WriteLineEvent
 * for each WriteLine(string), passing the text in ConsoleWriterEventArgs. It reports UTF-8 and has
 * no stream of its own, so whatever subscribes to the events decides where the output goes.
 */
using System;
using System.IO;
using System.Text;
using Renmelor.Agent.Core.Property;
using Renmelor.Agent.Log;
using Renmelor.Agent.Log.Model;
using Renmelor.Agent.Lambda.Config;
using Renmelor.Agent.Lambda.Core;
using Renmelor.Agent.Core.Logging;
using Amazon.Lambda.Core;

namespace Renmelor.Agent.Lambda.Log
{
    class ConsoleWriterEventArgs : EventArgs
    {
        public string Value { get; private set; }
        public ConsoleWriterEventArgs(string value) { this.Value = value; }
    }

    class ConsoleWriter : TextWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public override void Write(string value)
        {
            // The event fires before the base write, and only when a handler is attached.
            if (WriteEvent != null) WriteEvent(this, new ConsoleWriterEventArgs(value));
            base.Write(value);
        }

        public override void WriteLine(string value)
        {
            if (WriteLineEvent != null) WriteLineEvent(this, new ConsoleWriterEventArgs(value));
            base.WriteLine(value);
        }

        public event EventHandler<ConsoleWriterEventArgs> WriteEvent;
        public event EventHandler<ConsoleWriterEventArgs> WriteLineEvent;
    }
}
