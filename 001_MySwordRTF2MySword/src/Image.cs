namespace MySword.RTF2MySword
{
    // an image taken out of an entry, stored by the programs in the data table under its file name
    public class Image
    {
        public string Filename;
        public byte[] Data;

        public Image(string name, byte[] data)
        {
            Filename = name;
            Data = data;
        }
    }
}
