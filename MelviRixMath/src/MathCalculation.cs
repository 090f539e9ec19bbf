using MelviRix.Data.Core;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelviRix.Math
{
    /// <summary>
    /// Reads the tags of the provider that holds the measured channels followed by the calculated
    /// ones (a test's full data provider).
    /// </summary>
    public class DataProviderAccess
    {
        public IDataProvider Provider { get; private set; }

        public DataProviderAccess(IDataProvider provider)
        {
            Provider = provider;
        }

        /// <summary>Index of the tag with this tag number, -1 when there is none.</summary>
        public int FindTag(string tagNo)
        {
            for (int i = 0; Provider != null && i < Provider.Tags.Count; i++)
            {
                if (Provider.Tags[i].tagNo == tagNo)
                {
                    return i;
                }
            }
            return -1;
        }
    }

    /// <summary>The TLOG (time-log) part of a calculation; a channel's period is its TagConfig.tlogTime.</summary>
    public class TLOGCalculation
    {
    }

    /// <summary>The alarm part of a calculation; a channel's alarms are its TagConfig.alarmTypes/alarmValues.</summary>
    public class AlarmCalculator
    {
    }

    /// <summary>
    /// The calculated channels of a test. An expression is numbers, tag numbers of the provider's
    /// tags (bare, as A1 or CH_01, or in brackets, as [CH 1-2]), + - * / ^, parentheses and the
    /// functions ABS SQRT SIN COS TAN ASIN ACOS ATAN LOG (base 10) LN EXP of one argument and
    /// MAX MIN POW of two.
    /// </summary>
    public class MathCalculation
    {
        private readonly bool isRealtime;
        private List<TagConfig> tags = new List<TagConfig>();
        private DataProviderAccess access;
        private TLOGCalculation tlog;
        private AlarmCalculator alarm;
        private int measTagNum;

        public MathCalculation(bool isRealtime)
        {
            this.isRealtime = isRealtime;
        }

        /// <summary>
        /// The calculated channels, the provider holding the measured tags (the first measTagNum)
        /// followed by the calculated ones, and the TLOG and alarm parts.
        /// </summary>
        public void Setup(List<TagConfig> tags, DataProviderAccess access, TLOGCalculation tlog, AlarmCalculator alarm, int measTagNum)
        {
            this.tags = tags ?? new List<TagConfig>();
            this.access = access;
            this.tlog = tlog;
            this.alarm = alarm;
            this.measTagNum = measTagNum;
        }

        /// <summary>
        /// True when the expression is well formed and every name in it is a function or a tag
        /// of the provider. Otherwise message tells why; for a name that is neither,
        /// invalidReference is true and invalidValue holds the name.
        /// </summary>
        public bool ValidMathExpression(string expression, ref string message, ref bool invalidReference, ref object invalidValue)
        {
            Parser parser = new Parser(expression ?? "", access);
            try
            {
                parser.Parse();
                message = "";
                return true;
            }
            catch (FormatException ex)
            {
                message = ex.Message;
                invalidReference = parser.InvalidName != null;
                invalidValue = parser.InvalidName;
                return false;
            }
        }

        private class Parser
        {
            private static readonly Dictionary<string, int> functions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "ABS", 1 }, { "SQRT", 1 }, { "SIN", 1 }, { "COS", 1 }, { "TAN", 1 }, { "ASIN", 1 }, { "ACOS", 1 },
                { "ATAN", 1 }, { "LOG", 1 }, { "LN", 1 }, { "EXP", 1 }, { "MAX", 2 }, { "MIN", 2 }, { "POW", 2 },
            };
            private readonly string text;
            private readonly DataProviderAccess access;
            private int pos;

            public string InvalidName { get; private set; }

            public Parser(string text, DataProviderAccess access)
            {
                this.text = text;
                this.access = access;
            }

            public void Parse()
            {
                Expression();
                SkipSpace();
                if (pos < text.Length)
                {
                    throw Error("unexpected '" + text[pos] + "'");
                }
            }

            private void Expression()
            {
                Term();
                while (Accept('+') || Accept('-'))
                {
                    Term();
                }
            }

            private void Term()
            {
                Unary();
                while (Accept('*') || Accept('/'))
                {
                    Unary();
                }
            }

            private void Unary()
            {
                if (Accept('-') || Accept('+'))
                {
                    Unary();
                    return;
                }
                Primary();
                if (Accept('^'))
                {
                    Unary();
                }
            }

            private void Primary()
            {
                SkipSpace();
                if (pos >= text.Length)
                {
                    throw Error("the expression ends too early");
                }
                char c = text[pos];
                if (Accept('('))
                {
                    Expression();
                    Expect(')');
                }
                else if (char.IsDigit(c) || c == '.')
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
                    {
                        pos++;
                    }
                    if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
                    {
                        pos++;
                        if (pos < text.Length && (text[pos] == '+' || text[pos] == '-'))
                        {
                            pos++;
                        }
                        while (pos < text.Length && char.IsDigit(text[pos]))
                        {
                            pos++;
                        }
                    }
                    double value;
                    if (!double.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        throw Error("bad number '" + text.Substring(start, pos - start) + "'");
                    }
                }
                else if (c == '[')
                {
                    int end = text.IndexOf(']', pos + 1);
                    if (end < 0)
                    {
                        throw Error("missing ']'");
                    }
                    Reference(text.Substring(pos + 1, end - pos - 1));
                    pos = end + 1;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '.'))
                    {
                        pos++;
                    }
                    string name = text.Substring(start, pos - start);
                    int argNum;
                    if (functions.TryGetValue(name, out argNum) && Accept('('))
                    {
                        for (int i = 0; i < argNum; i++)
                        {
                            if (i > 0)
                            {
                                Expect(',');
                            }
                            Expression();
                        }
                        Expect(')');
                    }
                    else
                    {
                        Reference(name);
                    }
                }
                else
                {
                    throw Error("unexpected '" + c + "'");
                }
            }

            private void Reference(string name)
            {
                if (access == null || access.FindTag(name) < 0)
                {
                    InvalidName = name;
                    throw Error("unknown channel '" + name + "'");
                }
            }

            private bool Accept(char c)
            {
                SkipSpace();
                if (pos < text.Length && text[pos] == c)
                {
                    pos++;
                    return true;
                }
                return false;
            }

            private void Expect(char c)
            {
                if (!Accept(c))
                {
                    throw Error("'" + c + "' expected");
                }
            }

            private void SkipSpace()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                {
                    pos++;
                }
            }

            private FormatException Error(string what)
            {
                return new FormatException(string.Format("{0} at position {1}", what, pos + 1));
            }
        }
    }
}
