namespace AldeLin.Model.Configuration
{
    /// <summary>
    /// Id -1 means no server id was given. Type is null when the server sent no box type.
    /// </summary>
    public class FCMessageBox
    {
        public FCMessageBox()
        {
            Id = -1;
        }
        /// <summary>
        /// Id of the messagebox
        /// </summary>
        /// <value>The Id.</value>
        public int Id { get; set; }

        /// <summary>
        /// Caption of the messagebox
        /// </summary>
        /// <value>The caption.</value>
        public string Caption { get; set; }

        /// <summary>
        /// Content of the messagebox
        /// </summary>
        /// <value>The text.</value>
        public string Text { get; set; }

        public FCMessageBoxType? Type { get; set; }
    }
}
