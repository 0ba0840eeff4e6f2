/*
 * Holds a table creation SQL script, plus an optional referenced table index that the one-argument
 * constructor leaves null.
 */
namespace AldeLin.Database
{
    public class CreationScript
    {
        public CreationScript(string script)
        {
            Script = script;
        }

        public CreationScript(string script, int referencedTableIndex)
            : this(script)
        {
            ReferencedTableIndex = referencedTableIndex;
        }

        public string Script { get; private set; }
        public int? ReferencedTableIndex { get; private set; }
    }
}
