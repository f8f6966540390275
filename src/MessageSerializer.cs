/*
 * Encodes method-call-like messages into byte arrays and decodes them back into calls on
 * registered delegates. Each handler is registered under a one-byte id. The parameter list of a
 * method taken from the handler's delegate type fixes the order and types of the values that
 * follow that id. Per-type reader and writer delegates encode each value; they come preset for
 * primitives, decimal, string and byte arrays, and RegisterReader and RegisterWriter add more.
 * Serialize and Dispatch mirror each other over this layout, and a FIFO queue holds serialized
 * buffers until DequeueMessage hands them out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

internal class MessageSerializer
{
	/// <summary>
	/// Keyed by the id written as a message's first byte, so there can be at most 256 handlers.
	/// </summary>
	private readonly Dictionary<byte, Registration> _handlers;

	private readonly Dictionary<Type, Func<BinaryReader, object>> _readers;

	private readonly Dictionary<Type, Action<BinaryWriter, object>> _writers;

	private readonly Queue<byte[]> _queue;

	public int HandlerCount
	{
		get
		{
			return _handlers.Count;
		}
	}

	public int PendingCount
	{
		get
		{
			return _queue.Count;
		}
	}

	public MessageSerializer()
	{
		_handlers = new Dictionary<byte, Registration>();
		_readers = new Dictionary<Type, Func<BinaryReader, object>>();
		_writers = new Dictionary<Type, Action<BinaryWriter, object>>();
		_queue = new Queue<byte[]>();
		// This call must come after the collections are created, because it fills the reader and
		// writer tables.
		RegisterDefaults();
	}

	private void RegisterDefaults()
	{
		_readers.Add(typeof(bool), (BinaryReader b) => b.ReadBoolean());
		_readers.Add(typeof(byte), (BinaryReader b) => b.ReadByte());
		_readers.Add(typeof(short), (BinaryReader b) => b.ReadInt16());
		_readers.Add(typeof(ushort), (BinaryReader b) => b.ReadUInt16());
		_readers.Add(typeof(int), (BinaryReader b) => b.ReadInt32());
		_readers.Add(typeof(uint), (BinaryReader b) => b.ReadUInt32());
		_readers.Add(typeof(long), (BinaryReader b) => b.ReadInt64());
		_readers.Add(typeof(ulong), (BinaryReader b) => b.ReadUInt64());
		_readers.Add(typeof(float), (BinaryReader b) => b.ReadSingle());
		_readers.Add(typeof(double), (BinaryReader b) => b.ReadDouble());
		_readers.Add(typeof(decimal), (BinaryReader b) => b.ReadDecimal());
		_readers.Add(typeof(string), (BinaryReader b) => b.ReadString());
		// Byte arrays carry a signed 16-bit length prefix that matches the writer below, so a
		// 3-byte array takes 2 + 3 = 5 bytes.
		_readers.Add(typeof(byte[]), (BinaryReader b) => b.ReadBytes(b.ReadInt16()));
		_writers.Add(typeof(bool), delegate(BinaryWriter b, object o)
		{
			// Writers pass values through Convert with the invariant culture, so a value of
			// another type is converted to the declared parameter type; for example, an int 5 sent
			// for a long parameter is written as 8 bytes.
			b.Write(Convert.ToBoolean(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(byte), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToByte(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(short), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToInt16(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(ushort), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToUInt16(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(int), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToInt32(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(uint), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToUInt32(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(long), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToInt64(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(ulong), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToUInt64(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(float), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToSingle(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(double), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToDouble(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(decimal), delegate(BinaryWriter b, object o)
		{
			b.Write(Convert.ToDecimal(o, CultureInfo.InvariantCulture));
		});
		_writers.Add(typeof(string), delegate(BinaryWriter b, object o)
		{
			b.Write((string)o);
		});
		_writers.Add(typeof(byte[]), delegate(BinaryWriter b, object o)
		{
			byte[] array = (byte[])o;
			// Convert.ToInt16 throws OverflowException for arrays longer than 32767 bytes.
			b.Write(Convert.ToInt16(array.Length));
			b.Write(array);
		});
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RegisterReader<T>(Func<BinaryReader, object> b)
	{
		Type type = typeof(T);
		// A reader cannot be replaced; registering a second reader for a type, including a preset
		// one such as int, throws.
		if (_readers.ContainsKey(type))
		{
			throw new Exception(string.Format(Module.p<string>(-1306332316), type));
		}
		_readers.Add(type, b);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RegisterWriter<T>(Action<BinaryWriter, object> b)
	{
		Type type = typeof(T);
		if (_writers.ContainsKey(type))
		{
			throw new Exception(string.Format(Module.r<string>(1039351276), type));
		}
		_writers.Add(type, b);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RegisterHandler(byte b, Delegate @delegate)
	{
		// A second registration for an existing id throws rather than replacing the handler, so
		// call RemoveHandler first.
		if (_handlers.ContainsKey(b))
		{
			throw new KeyNotFoundException(string.Format(Module.q<string>(-1065113376), b));
		}
		// GetParameterTypes reads the stored method's parameter list on every Serialize and
		// Dispatch.
		_handlers.Add(b, new Registration
		{
			Id = b,
			Handler = @delegate,
			Method = @delegate.GetType().GetMethod(Module.s<string>(806107252))
		});
	}

	/// <summary>
	/// Removing an id that is not registered does nothing.
	/// </summary>
	public void RemoveHandler(byte b)
	{
		if (_handlers.ContainsKey(b))
		{
			_handlers.Remove(b);
		}
	}

	public void ClearHandlers()
	{
		_handlers?.Clear();
	}

	private object[] ReadParameters(byte b, BinaryReader reader)
	{
		// The sequence is lazy, so Count and each ElementAt call re-run the reflection lookup and
		// the type check from the start.
		IEnumerable<Type> enumerable = GetParameterTypes(b);
		object[] array = new object[enumerable.Count()];
		for (int num = 0; num < array.Length; num++)
		{
			Type key = enumerable.ElementAt(num);
			// Values are read in declared parameter order with each type's reader, so the stream
			// must follow the layout Serialize wrote.
			array[num] = _readers[key](reader);
		}
		return array;
	}

	public int Serialize(byte b, out byte[] buffer, params object[] parameters)
	{
		EnsureRegistered(b);
		IEnumerable<Type> enumerable = GetParameterTypes(b);
		using (MemoryStream memoryStream = new MemoryStream())
		{
			BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
			try
			{
				// The layout is the id byte followed by each argument; for example, a handler
				// taking (int, string) called with 5 and "hi" gives 1 + 4 + 1 + 2 = 8 bytes,
				// because the string has a one-byte length prefix.
				binaryWriter.Write(Convert.ToByte(b));
				// The loop runs over the supplied arguments, not the declared parameters: more
				// arguments than parameters makes ElementAt throw, and fewer produce a shorter
				// buffer.
				for (int num = 0; num < parameters.Length; num++)
				{
					_writers[enumerable.ElementAt(num)](binaryWriter, parameters[num]);
				}
				buffer = memoryStream.ToArray();
			}
			finally
			{
				binaryWriter.Dispose();
			}
		}
		return buffer.Length;
	}

	public void Dispatch(byte[] data)
	{
		// A null buffer is ignored, so the result of DequeueMessage on an empty queue can be
		// passed straight in.
		if (data == null)
		{
			return;
		}
		using (MemoryStream input = new MemoryStream(data))
		{
			using (BinaryReader binaryReader = new BinaryReader(input))
			{
				// An empty array makes this read throw EndOfStreamException.
				byte b = binaryReader.ReadByte();
				EnsureRegistered(b);
				object[] array = ReadParameters(b, binaryReader);
				// An exception thrown inside the handler reaches the caller wrapped in
				// TargetInvocationException by DynamicInvoke.
				_handlers[b].Handler.DynamicInvoke(array);
			}
		}
	}

	public void EnqueueMessage(byte id, params object[] parameters)
	{
		byte[] buffer;
		// Because the message is serialized first, an unknown id or a bad argument throws here and
		// nothing is queued.
		Serialize(id, out buffer, parameters);
		_queue.Enqueue(buffer);
	}

	public byte[] DequeueMessage()
	{
		if (_queue.Count > 0)
		{
			return _queue.Dequeue();
		}
		// Null signals an empty queue instead of an exception.
		return null;
	}

	public void ClearQueue()
	{
		_queue.Clear();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void EnsureRegistered(byte b)
	{
		if (!_handlers.ContainsKey(b))
		{
			throw new KeyNotFoundException(string.Format(Module.s<string>(-1820266489), b));
		}
	}

	private IEnumerable<Type> GetParameterTypes(byte b)
	{
		ParameterInfo[] parameters = _handlers[b].Method.GetParameters();
		for (int num = 0; num < parameters.Length; num++)
		{
			ParameterInfo parameterInfo = parameters[num];
			// A type passes this check if it has either a reader or a writer.
			if (!_readers.ContainsKey(parameterInfo.ParameterType) && !_writers.ContainsKey(parameterInfo.ParameterType))
			{
				// The throw happens lazily, on the enumeration step that reaches the first
				// unsupported parameter.
				throw new ArgumentException(string.Format(Module.s<string>(544894474), b, parameterInfo.ParameterType.ToString()));
			}
			yield return parameterInfo.ParameterType;
		}
	}

	private struct Registration
	{
		public int Id;

		public MethodInfo Method;

		public Delegate Handler;
	}
}
