namespace MySword.RTF2MySword
{
    // one topic of a module on its way to the output: its content is replaced by the converted HTML
    public class Entry
    {
        public string key;
        public string content;
        public int relativeorder;
        public int hidden;
        public byte[] blob;
    }
}
