/*
 * Describes one permission by ID, display name and inner name, and picks the text to show for a
 * locale.
 */
using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 权限
    /// </summary>
    public class Permit
    {
        public long id;
        public String name;
        public String innerName;

        public String Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public Permit()
        {
            this.id = -1;
            this.name = "permission01";
            this.innerName = "permission01";
        }

        public String GetDisplayName(Int64 lcid)
        {
            String retName = "";

            // 2052 matches the LCID that GetSystemLCID returns when the language is not English;
            // any other LCID uses innerName, and an empty innerName gives an empty string.
            if (lcid == 2052)
            {
                retName = Name;
            }
            else if (innerName.Length > 0)
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Append(innerName[0]);

                // 为了英文名显示美观，在大写字母前加入空格
                for (int i = 1; i < innerName.Length; i++)
                {
                    char current = innerName[i];
                    // Every capital after the first character gets a space before it:
                    // "ViewTestData" becomes "View Test Data" and "ABC" becomes "A B C".
                    if (char.IsUpper(current))
                    {
                        builder.Append(' ');
                    }
                    builder.Append(current);
                }
                retName = builder.ToString();
            }

            return retName;
        }
    }
}
