/*
 * Root of a name tree that numbers nodes 1, 2, 3 and so on as they are added, since each node's
 * CreateId climbs to here.
 */
namespace Explorer.Engine
{
    public class NameTreeRoot : NameTree
    {
        private int _idSeed;

        public NameTreeRoot()
        {
            Initialize();
        }

        protected override int CreateId()
        {
            return ++_idSeed;
        }
    }
}
