namespace CyviVex.Models.NamedPipe
{
    /// <summary>
    /// JSON bodies of the pipe topics; the lower-case names are the JSON member names.
    /// </summary>
    public class Team
    {
        public string wid { get; set; }
        public string wname { get; set; }
    }

    public class Content
    {
        public string error { get; set; }
        public string wid { get; set; }
        public string wname { get; set; }
    }

    public class CreateSpaceResponse
    {
        public string error { get; set; }
        public string spaceid { get; set; }
    }

    public class UpdateSpaceResponse
    {
        public string error { get; set; }
        public string spaceid { get; set; }
    }
}
