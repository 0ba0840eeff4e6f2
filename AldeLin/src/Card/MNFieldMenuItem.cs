/*
 * A menu item tied to a configuration Field. It fixes at construction whether it runs directly
 * when it stands alone, and derives a file-type filter string from the field's type.
 */
using AldeLin.Model.Configuration;


namespace AldeLin.Card
{
    public class MNFieldMenuItem : MNMenuItem
    {
        /// <summary>
        /// Backs the override below; the shortest constructor sets it to false.
        /// </summary>
        private bool _ExecuteDirectlyIfStandalone;
        public Field Field { get; private set; }

        public override bool ExecuteDirectlyIfStandalone
        {
            get
            {
                return _ExecuteDirectlyIfStandalone;
            }
        }

        public MNFieldMenuItem(string id, string title, string imageNameOrPath, Field field, bool executeDirectlyIfStandalone)
            : base(id, title, imageNameOrPath)
        {
            Field = field;
            _ExecuteDirectlyIfStandalone = executeDirectlyIfStandalone;
        }

        /// <summary>
        /// Leaves the image unset by passing null for imageNameOrPath.
        /// </summary>
        public MNFieldMenuItem(string id, string title, Field field, bool executeDirectlyIfStandalone) : this(id, title, null, field, executeDirectlyIfStandalone)
        {
        }

        public MNFieldMenuItem(string id, string title, Field field) : this(id, title, field, false)
        {
        }

        /// <summary>
        /// Checks in order image, Excel and PDF, including the cacheable variants, and returns "-"
        /// for every other field type. An image field therefore gets "image/#" even if other flags
        /// are also set.
        /// </summary>
        public string GetFilterTypeByFieldType()
        {
            if (Field.IsImage || Field.IsCacheableImage)
                return "image/#";
            else if (Field.IsExcel || Field.IsCacheableExcel)
                return ".xls##.xlsx";
            else if (Field.IsPDF || Field.IsCacheablePDF)
                return ".pdf";
            else
                return "-";
        }
    }
}
