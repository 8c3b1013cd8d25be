namespace BelsaLio.Updater
{
    /// <summary>
    /// One file of an update package, as its manifest lists it.
    /// </summary>
    public class UpdateFile
    {
        //--------------------------------------------------------------------------------------
        public UpdateBoardType BoardType { get; set; }

        //--------------------------------------------------------------------------------------
        /// <summary>
        /// Path of the file relative to the package's root.
        /// </summary>
        public string FilePath { get; set; }

        //--------------------------------------------------------------------------------------
        public bool IsValid
        {
            get
            {
                return (UpdateBoardType.Unknown != BoardType) && !string.IsNullOrEmpty(FilePath);
            }
        }
    }
}
