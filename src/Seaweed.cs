/*
 * Plain data holder with fid, url, publicUrl and count properties.
 */
namespace RALDAZA
{
    public class Seaweed
    {
        public string fid { get; set; }
        public string url { get; set; }
        public string publicUrl { get; set; }
        public int count { get; set; }
    }
}
