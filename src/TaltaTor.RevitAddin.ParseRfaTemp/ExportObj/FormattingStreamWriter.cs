/*
 * A StreamWriter that opens the file at the given path and reports a caller-supplied format
 * provider, so numbers written through it are formatted with that culture.
 */
using System;
using System.IO;

namespace TaltaTor.RevitAddin.ParseRfaTemp.ExportObj
{
    public class FormattingStreamWriter : StreamWriter
    {
        private readonly IFormatProvider formatProvider;

        public FormattingStreamWriter(string path, IFormatProvider formatProvider) : base(path)
        {
            this.formatProvider = formatProvider;
        }

        public override IFormatProvider FormatProvider
        {
            get { return formatProvider; }
        }
    }
}
