/*
 * A mirror picture: its store id and whether it is tall.
 */
namespace VolvaMirror
{
    public struct Shot
    {
        public string Id;
        public bool Tall;
    }
}
