/*
 * Records a type's short name and subscribes one callback to its OnCreate delegate.
 */
using System;

namespace QDNet
{
	public class ActivationListener
	{
		public string TypeName;
		public D_OnCreateRPCClass OnCreate;
		
		public ActivationListener(Type ClassType, D_OnCreateRPCClass Target)
		{
			TypeName = ClassType.Name;
			OnCreate +=Target;
		}

	}
}
