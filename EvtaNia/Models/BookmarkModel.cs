namespace EvtaNia.Models
{
    /// <summary>
    /// IsValid only has meaning for API bookmarks. Clone is shallow, but every member is a string
    /// or bool, so the copy can be edited without touching the original.
    /// </summary>
    public class BookmarkModel
    {
        /// <summary>
        /// The title of the bookmark.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The URL of the bookmark.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Identifies if this bookmark is default.
        /// </summary>
        public bool IsDefault { get; set; }
        
        /// <summary>
        /// Identifies if this bookmark is an API.
        /// </summary>
        public bool IsAPI { get; set; }
        
        /// <summary>
        /// Identifies if this bookmark is valid. (Used for API validation).
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Used for cloning.
        /// </summary>
        /// <returns></returns>
        public BookmarkModel Clone() => (BookmarkModel)MemberwiseClone();
    }
}
