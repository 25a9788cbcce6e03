using System.Data.Common;

namespace MySword.RTF2MySword
{
    // another module that links point to, opened once and kept with the command that looks up a topic by id
    public class ExtModule
    {
        public string type;
        public string abbreviation;
        public DbConnection connection;
        public DbCommand command;
        public DbParameter parameter;
    }
}
