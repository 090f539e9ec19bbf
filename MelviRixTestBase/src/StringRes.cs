/*
 * One piece of text tied to an ID and a locale ID, both starting at -1, with empty text.
 */
namespace MelviRix.Test.Base
{
    public class StringRes
    {
        public long ID { get; set; }
        public long LCID { get; set; }
        public string Text { get; set; }

        public StringRes()
        {
            ID = -1;
            LCID = -1;
            Text = "";
        }
    }
}
