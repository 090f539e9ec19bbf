
/*
 * A display name paired with its integer value, used for choice lists.
 */
namespace MelviRix.Test.Logic
{
    public struct NameValuePair
    {
        public string Name { get; set; }
        public int Value { get; set; }
        public NameValuePair(string name, int v) { Name = name; Value = v; }
    }
}
