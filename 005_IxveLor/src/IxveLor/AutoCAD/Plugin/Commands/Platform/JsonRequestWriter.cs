using System;
using App.ErrorReporting;

namespace IxveLor.AutoCAD.Plugin.Commands.Platform
{
    /// <summary>
    /// Writes a pipe request to the panel as one JSON object, through the plug-in's codec (JsonHelper).
    /// </summary>
    internal static class JsonRequestWriter
    {
        public static string Build(Action<Writer> build) => JsonHelper.BuildObject(w => build(new Writer(w)));

        public sealed class Writer
        {
            private readonly JsonHelper.ObjectWriter _inner;

            internal Writer(JsonHelper.ObjectWriter inner) { _inner = inner; }

            public void Add(string name, string value) => _inner.WriteString(name, value);

            public void Add(string name, int value) => _inner.WriteInt(name, value);
        }
    }
}
