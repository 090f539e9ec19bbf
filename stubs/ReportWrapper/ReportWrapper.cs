// Stands in for the maker's report renderer ReportWrapper (MelviRix.ReportWrapper): opens a .docx
// template, replaces its fields «{{path}}» with the values at that JSON path of the data file (then
// of the reference data file), merges documents, and saves them as .docx or as a plain text PDF.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace MelviRix.ReportWrapper
{
    public static class ReportWrapper
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly Regex Field = new Regex(@"\{\{([^{}]+)\}\}");
        private static readonly Dictionary<long, Document> documents = new Dictionary<long, Document>();
        private static long lastHandle;
        private static JToken data;
        private static JToken refData;

        private class Document
        {
            public byte[] package;
            public XDocument body;
        }

        public static bool RTInitialize(bool visible, bool showAlert)
        {
            return true;
        }

        public static void RTFinialize()
        {
            lock (documents)
            {
                documents.Clear();
            }
            data = null;
            refData = null;
        }

        public static bool RTSetDataFile(string path)
        {
            return Load(path, out data);
        }

        public static bool RTSetRefDataFile(string path)
        {
            return Load(path, out refData);
        }

        /// <summary>Opens a .docx; the handle is Zero when it cannot be read. password and resource folder are not used.</summary>
        public static IntPtr RTOpen(string path, string password, string resPath)
        {
            try
            {
                byte[] package = File.ReadAllBytes(path);
                XDocument body;
                using (var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
                using (Stream s = zip.GetEntry("word/document.xml").Open())
                {
                    body = XDocument.Load(s);
                }
                lock (documents)
                {
                    documents[++lastHandle] = new Document() { package = package, body = body };
                    return new IntPtr(lastHandle);
                }
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>Replaces every field of each paragraph with its value; with removeUnknown a field the data hold no value for becomes empty, else it stays.</summary>
        public static bool RTReplace(IntPtr handle, bool removeUnknown)
        {
            Document doc = Get(handle);
            if (doc == null)
            {
                return false;
            }
            foreach (XElement p in doc.body.Descendants(W + "p").ToList())
            {
                List<XElement> texts = p.Descendants(W + "t").ToList();
                string text = string.Concat(texts.Select(t => t.Value));
                if (texts.Count == 0 || !Field.IsMatch(text))
                {
                    continue;
                }
                string replaced = Field.Replace(text, m => Lookup(m.Groups[1].Value.Trim()) ?? (removeUnknown ? "" : m.Value));
                texts[0].Value = replaced;
                texts[0].SetAttributeValue(XNamespace.Xml + "space", "preserve");
                foreach (XElement t in texts.Skip(1))
                {
                    t.Value = "";
                }
            }
            return true;
        }

        /// <summary>Appends the body of source to target (on a new page when newSection).</summary>
        public static bool RTMerge(IntPtr target, IntPtr source, bool newSection)
        {
            Document to = Get(target);
            Document from = Get(source);
            if (to == null || from == null)
            {
                return false;
            }
            XElement toBody = to.body.Root.Element(W + "body");
            XElement sectPr = toBody.Element(W + "sectPr");
            var content = from.body.Root.Element(W + "body").Elements().Where(e => e.Name != W + "sectPr").Select(e => new XElement(e)).ToList();
            if (newSection)
            {
                content.Insert(0, new XElement(W + "p", new XElement(W + "r", new XElement(W + "br", new XAttribute(W + "type", "page")))));
            }
            if (sectPr != null)
            {
                sectPr.AddBeforeSelf(content);
            }
            else
            {
                toBody.Add(content);
            }
            return true;
        }

        /// <summary>Fields such as page numbers are worked out by the reader of the document.</summary>
        public static bool RTUpdateFields(IntPtr handle)
        {
            return Get(handle) != null;
        }

        public static bool RTSaveAsDoc(IntPtr handle, string path)
        {
            Document doc = Get(handle);
            if (doc == null)
            {
                return false;
            }
            try
            {
                using (var output = new MemoryStream())
                {
                    output.Write(doc.package, 0, doc.package.Length);
                    using (var zip = new ZipArchive(output, ZipArchiveMode.Update, true))
                    {
                        zip.GetEntry("word/document.xml").Delete();
                        using (Stream s = zip.CreateEntry("word/document.xml").Open())
                        {
                            doc.body.Save(s);
                        }
                    }
                    File.WriteAllBytes(path, output.ToArray());
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Writes the document's paragraphs as lines of text in a plain PDF (A4, Helvetica, 56 lines a page).</summary>
        public static bool RTSaveAsPdf(IntPtr handle, string path)
        {
            Document doc = Get(handle);
            if (doc == null)
            {
                return false;
            }
            try
            {
                List<string> lines = doc.body.Descendants(W + "p").Select(p => string.Concat(p.Descendants(W + "t").Select(t => t.Value))).ToList();
                File.WriteAllBytes(path, PlainPdf.Write(lines));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool RTClose(IntPtr handle)
        {
            lock (documents)
            {
                return documents.Remove(handle.ToInt64());
            }
        }

        private static Document Get(IntPtr handle)
        {
            lock (documents)
            {
                Document doc;
                return documents.TryGetValue(handle.ToInt64(), out doc) ? doc : null;
            }
        }

        private static bool Load(string path, out JToken token)
        {
            token = null;
            try
            {
                token = JToken.Parse(File.ReadAllText(path));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Lookup(string path)
        {
            foreach (JToken source in new[] { data, refData })
            {
                JToken value = source == null ? null : source.SelectToken(path);
                if (value != null)
                {
                    return value.Type == JTokenType.Array || value.Type == JTokenType.Object ? value.ToString(Newtonsoft.Json.Formatting.None) : value.ToString();
                }
            }
            return null;
        }
    }

    internal static class PlainPdf
    {
        public static byte[] Write(List<string> lines)
        {
            const int perPage = 56;
            var pages = new List<List<string>>();
            for (int i = 0; i < Math.Max(lines.Count, 1); i += perPage)
            {
                pages.Add(lines.Skip(i).Take(perPage).ToList());
            }
            var objects = new List<string>();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            for (int i = 0; i < pages.Count; i++)
            {
                var text = new StringBuilder("BT /F1 11 Tf 14 TL 50 800 Td\n");
                foreach (string line in pages[i])
                {
                    text.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                }
                text.Append("ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(text.ToString()) + " >>\nstream\n" + text + "\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>PDF string escapes; characters outside Latin-1's printable ASCII become '?' (Helvetica has no others).</summary>
        private static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\').Append(c);
                else if (c >= 32 && c < 127) sb.Append(c);
                else sb.Append('?');
            }
            return sb.ToString();
        }
    }
}
