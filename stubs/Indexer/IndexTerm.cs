// Stand-in for the application server's Indexer library (not part of this project):
// one field of a document in the store's index, as the search rows list them in JSON.
namespace Indexer.Implement.Index
{
    public class IndexTerm
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
