// Stand-in for the optional MoreMegaStructure mod (another plug-in, not to be had here): its interstellar
// assembly keeps two internal buffers within the limits written in InternalUpdate.
using System;

namespace MoreMegaStructure
{
    public class StarAssembly
    {
        public int productStorage, componentStorage;

        public void InternalUpdate(int produced, int received)
        {
            productStorage = Math.Min(99999, productStorage + produced);
            componentStorage = Math.Min(10000, componentStorage + received);
        }
    }
}
