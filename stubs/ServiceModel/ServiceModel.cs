// Stand-in for System.ServiceModel's named pipes (WCF), built when the build is not on Windows: there
// the framework's own serves them, while Mono's refuses net.pipe://bcic/... and its client fails.
// Only the members this project calls. A ServiceHost answers calls on its one instance over a
// System.IO.Pipes named pipe named after the full address; a channel is a proxy that sends the
// operation's name and arguments, serialized with XmlSerializer, and returns the result or throws
// the server's error.
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

namespace System.ServiceModel
{
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
	public sealed class ServiceContractAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class OperationContractAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Method)]
	public sealed class XmlSerializerFormatAttribute : Attribute { }

	public enum InstanceContextMode { PerSession, PerCall, Single }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceBehaviorAttribute : Attribute
	{
		public InstanceContextMode InstanceContextMode { get; set; }
	}

	public enum NetNamedPipeSecurityMode { None, Transport }

	public class NetNamedPipeBinding
	{
		public NetNamedPipeBinding(NetNamedPipeSecurityMode securityMode) { }
	}

	public class EndpointAddress
	{
		internal readonly string Address;

		public EndpointAddress(string uri) { Address = uri; }
	}

	static class PipeCall
	{
		// A pipe name may hold neither '/' nor ':', so '_' stands for every other character.
		internal static string PipeName(string address) => "wcf_" + Regex.Replace(address, "[^A-Za-z0-9.]", "_");

		internal static void Write(BinaryWriter writer, Type type, object value)
		{
			var text = new StringWriter();
			new XmlSerializer(type).Serialize(text, value);
			writer.Write(text.ToString());
		}

		internal static object Read(BinaryReader reader, Type type) => new XmlSerializer(type).Deserialize(new StringReader(reader.ReadString()));
	}

	public class ServiceHost
	{
		readonly object _instance;
		readonly string _base;
		string _pipe;
		Type _contract;
		Thread _thread;
		volatile bool _closed;

		public ServiceHost(object singletonInstance, params Uri[] baseAddresses)
		{
			_instance = singletonInstance;
			_base = baseAddresses[0].OriginalString.TrimEnd('/');
		}

		public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
		{
			_contract = implementedContract;
			_pipe = PipeCall.PipeName(_base + "/" + address);
		}

		public void Open()
		{
			var pipe = Listener();
			_thread = new Thread(() => Listen(pipe)) { IsBackground = true };
			_thread.Start();
		}

		public void Close()
		{
			_closed = true;
			// A connection of its own wakes the listener, which then sees that it is closed.
			using (var wake = new NamedPipeClientStream(_pipe))
				try { wake.Connect(1000); } catch (TimeoutException) { }
			_thread.Join();
		}

		NamedPipeServerStream Listener() => new NamedPipeServerStream(_pipe, PipeDirection.InOut, 2);

		// The next instance listens before the answered one closes, so that a client never
		// reaches a pipe that is closing.
		void Listen(NamedPipeServerStream pipe)
		{
			while (pipe != null)
			{
				pipe.WaitForConnection();
				var next = _closed ? null : Listener();
				using (pipe)
					if (next != null)
						try { Answer(pipe); } catch (IOException) { }
				pipe = next;
			}
		}

		void Answer(Stream pipe)
		{
			var reader = new BinaryReader(pipe);
			var method = _contract.GetMethod(reader.ReadString());
			var parameters = method.GetParameters();
			var args = new object[parameters.Length];
			for (int i = 0; i < args.Length; i++)
				args[i] = PipeCall.Read(reader, parameters[i].ParameterType);
			var writer = new BinaryWriter(pipe);
			try
			{
				var result = method.Invoke(_instance, args);
				writer.Write(true);
				if (method.ReturnType != typeof(void))
					PipeCall.Write(writer, method.ReturnType, result);
			}
			catch (TargetInvocationException e)
			{
				writer.Write(false);
				writer.Write(e.InnerException.Message);
			}
			writer.Flush();
		}
	}

	public class ChannelFactory<TChannel>
	{
		readonly string _pipe;

		public ChannelFactory(NetNamedPipeBinding binding, EndpointAddress remoteAddress)
		{
			_pipe = PipeCall.PipeName(remoteAddress.Address);
		}

		public TChannel CreateChannel() => (TChannel)new Channel(_pipe).GetTransparentProxy();

		// Each call opens a connection of its own and closes it, so the factory holds none.
		public void Close() { }

		public void Abort() { }

		class Channel : RealProxy
		{
			readonly string _pipe;

			public Channel(string pipe) : base(typeof(TChannel)) { _pipe = pipe; }

			public override IMessage Invoke(IMessage msg)
			{
				var call = (IMethodCallMessage)msg;
				try
				{
					var method = (MethodInfo)call.MethodBase;
					using (var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut))
					{
						pipe.Connect(1000);
						var writer = new BinaryWriter(pipe);
						writer.Write(method.Name);
						var parameters = method.GetParameters();
						for (int i = 0; i < parameters.Length; i++)
							PipeCall.Write(writer, parameters[i].ParameterType, call.Args[i]);
						writer.Flush();
						var reader = new BinaryReader(pipe);
						if (!reader.ReadBoolean())
							throw new InvalidOperationException(reader.ReadString());
						var result = method.ReturnType == typeof(void) ? null : PipeCall.Read(reader, method.ReturnType);
						return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
					}
				}
				catch (Exception e)
				{
					return new ReturnMessage(e, call);
				}
			}
		}
	}
}
