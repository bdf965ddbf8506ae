using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

namespace QDNet
{
	internal sealed class SimpleDeserializationBinder : SerializationBinder 
	{
		/// <summary>
		/// Types are resolved by full name from RuntimeConfig.ASM, otherwise from the runtime core
		/// assembly. The sent assembly name is ignored.
		/// </summary>
		public override Type BindToType (string assemblyName, string typeName) 
		{
			System.Reflection.Assembly Asm = (System.Reflection.Assembly) RuntimeConfig.ASM[typeName];
			if (Asm == null) Asm = typeof(object).Assembly; // the runtime's own types
			return Asm.GetType(typeName, true); // a type of no registered assembly is refused
		}
	}
}
