/*
 * One static Hashtable shared by the whole process, which any code can read and change.
 */
using System.Collections;

namespace QDNet
{
    public class RuntimeConfig
    {
        public static Hashtable ASM = new Hashtable(); // Assembly Repository
    }
}
