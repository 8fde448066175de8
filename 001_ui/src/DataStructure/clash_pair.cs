/*
 * Plain holder that pairs two element identifiers with two matching unique ids; the constructor
 * copies its four arguments into the properties in order, with no checks.
 */
namespace DataStructure
{
    public class ClashPair
    {
        public string vid1 { get; set; }
        public string vid2 { get; set; }
        public string revitUniqueId1 { get; set; }
        public string revitUniqueId2 { get; set; }

        public ClashPair(string vid1, string vid2, string revitUniqueId1, string revitUniqueId2)
        {
            this.vid1 = vid1;
            this.vid2 = vid2;
            this.revitUniqueId1 = revitUniqueId1;
            this.revitUniqueId2 = revitUniqueId2;
        }
    }
}
