/*
 * Defines a disjoint-set node: an identifier fixed at construction, replaceable attached data, and
 * a size only the constructor sets.
 */
using I = Run.InputOutput;
namespace DataStructure.Dsu
{
    public sealed class DsuNode<Id,T>
    {
        public Id id { get; }
        public T AdditionalData { get; set; }
        public int Size { get; private set; }
        public DsuNode(Id id, T data, int size)
        {
            this.id = id;
            this.AdditionalData = data;
            this.Size = size;
        }
    }
}
