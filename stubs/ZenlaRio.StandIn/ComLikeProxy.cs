// Part of the stand-in for the ZenlaRio server: makes a host object answer every interface of
// its own by the interface's GUID, as the server's COM objects do, so that a client's private
// copy of an interface (same GUID, e.g. the provider's _InxServerEngine) can be cast to and
// called. Calls are dispatched by name to the object's method of the same arity; out values the
// caller's declared type does not accept are handed back wrapped in turn.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace ZenlaRio.StandIn
{
	public class ComLikeProxy : RealProxy, IRemotingTypeInfo
	{
		private readonly object fTarget;

		private ComLikeProxy(object aTarget) : base(typeof(MarshalByRefObject))
		{
			fTarget = aTarget;
		}

		public static object Wrap(object aTarget)
		{
			return new ComLikeProxy(aTarget).GetTransparentProxy();
		}

		public string TypeName { get; set; }

		public bool CanCastTo(Type fromType, object o)
		{
			return fromType.IsInstanceOfType(fTarget) || (fromType.IsInterface && fTarget.GetType().GetInterfaces().Any(i => i.GUID == fromType.GUID));
		}

		public override IMessage Invoke(IMessage aMessage)
		{
			IMethodCallMessage call = (IMethodCallMessage)aMessage;
			ParameterInfo[] wanted = call.MethodBase.GetParameters();
			MethodInfo method = fTarget.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.FirstOrDefault(m => (m.Name == call.MethodName || m.Name.EndsWith("." + call.MethodName)) && Fits(m.GetParameters(), wanted));
			if (method == null)
				return new ReturnMessage(new MissingMethodException(fTarget.GetType().Name, call.MethodName), call);
			object[] args = call.Args;
			try
			{
				object result = method.Invoke(fTarget, args);
				for (int i = 0; i < args.Length; i++)
					args[i] = Accepted(args[i], wanted[i].ParameterType.IsByRef ? wanted[i].ParameterType.GetElementType() : wanted[i].ParameterType);
				return new ReturnMessage(Accepted(result, ((MethodInfo)call.MethodBase).ReturnType), args, args.Length, call.LogicalCallContext, call);
			}
			catch (TargetInvocationException e)
			{
				return new ReturnMessage(e.InnerException, call);
			}
		}

		private static bool Fits(ParameterInfo[] have, ParameterInfo[] wanted)
		{
			if (have.Length != wanted.Length)
				return false;
			for (int i = 0; i < have.Length; i++)
			{
				Type h = have[i].ParameterType, w = wanted[i].ParameterType;
				if (h.IsByRef != w.IsByRef)
					return false;
				if (!have[i].IsOut && !(h.IsByRef ? h.GetElementType() : h).IsAssignableFrom(w.IsByRef ? w.GetElementType() : w))
					return false;
			}
			return true;
		}

		private static object Accepted(object aValue, Type aDeclared)
		{
			return aValue == null || aDeclared == typeof(void) || aDeclared.IsInstanceOfType(aValue) ? aValue : Wrap(aValue);
		}
	}
}
