/*
 * Holds a roster upload's fields; the adapter fills all but DateFormat and sends them as JSON
 * under these property names.
 */
namespace Safe.API
{
    public class UploadRequest
    {
        public string RosterName { get; set; }
        public string RosterData { get; set; }
        public string DateFormat { get; set; }
        public string RosterCategory { get; set; }
        public string Username { get; set; }
        public string Key { get; set; }
        public bool Overwrite { get; set; }
    }
}
