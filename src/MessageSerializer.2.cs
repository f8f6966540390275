/*
 * Turns calls into binary frames and back, keyed by a one-byte message id. A delegate is
 * registered for each id, and the parameter list of its Invoke method sets the frame layout.
 * SerializeMessage writes the id and then each argument through the writer for the matching
 * parameter type. DispatchMessage reads the id, reads the values in the same order through the
 * readers, and invokes the delegate. A handler must be registered before its id is serialized or
 * dispatched, and every parameter type needs both a reader and a writer.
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
    /// The delegate's parameter order is the wire order for each id, so changing a handler's
    /// signature changes its frame format.
    /// </summary>
    private readonly Dictionary<byte, HandlerEntry> _handlers;

    private readonly Dictionary<Type, Func<BinaryReader, object>> _readers;

    private readonly Dictionary<Type, Action<BinaryWriter, object>> _writers;

    private readonly Queue<byte[]> _outbox;

    public int HandlerCount => _handlers.Count;

    public int PendingCount => _outbox.Count;

    public MessageSerializer()
    {
        _handlers = new Dictionary<byte, HandlerEntry>();
        _readers = new Dictionary<Type, Func<BinaryReader, object>>();
        _writers = new Dictionary<Type, Action<BinaryWriter, object>>();
        _outbox = new Queue<byte[]>();
        RegisterDefaultTypes();
    }

    private void RegisterDefaultTypes()
    {
        // Each default reader here is matched by a default writer below, so registering either for
        // one of these types later throws.
        _readers.Add(typeof(bool), reader => reader.ReadBoolean());
        _readers.Add(typeof(byte), reader => reader.ReadByte());
        _readers.Add(typeof(short), reader => reader.ReadInt16());
        _readers.Add(typeof(ushort), reader => reader.ReadUInt16());
        _readers.Add(typeof(int), reader => reader.ReadInt32());
        _readers.Add(typeof(uint), reader => reader.ReadUInt32());
        _readers.Add(typeof(long), reader => reader.ReadInt64());
        _readers.Add(typeof(ulong), reader => reader.ReadUInt64());
        _readers.Add(typeof(float), reader => reader.ReadSingle());
        _readers.Add(typeof(double), reader => reader.ReadDouble());
        _readers.Add(typeof(decimal), reader => reader.ReadDecimal());
        _readers.Add(typeof(string), reader => reader.ReadString());
        _readers.Add(typeof(byte[]), reader =>
        {
            // The byte[] length is a signed 16-bit prefix.
            int count = reader.ReadInt16();
            return reader.ReadBytes(count);
        });
        // Writers go through Convert, so any IConvertible argument is accepted. For example, int 5
        // for a byte parameter is written as one byte, while 300 throws OverflowException.
        _writers.Add(typeof(bool), (writer, parameter) => writer.Write(Convert.ToBoolean(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(byte), (writer, parameter) => writer.Write(Convert.ToByte(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(short), (writer, parameter) => writer.Write(Convert.ToInt16(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(ushort), (writer, parameter) => writer.Write(Convert.ToUInt16(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(int), (writer, parameter) => writer.Write(Convert.ToInt32(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(uint), (writer, parameter) => writer.Write(Convert.ToUInt32(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(long), (writer, parameter) => writer.Write(Convert.ToInt64(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(ulong), (writer, parameter) => writer.Write(Convert.ToUInt64(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(float), (writer, parameter) => writer.Write(Convert.ToSingle(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(double), (writer, parameter) => writer.Write(Convert.ToDouble(parameter, CultureInfo.InvariantCulture)));
        _writers.Add(typeof(decimal), (writer, parameter) => writer.Write(Convert.ToDecimal(parameter, CultureInfo.InvariantCulture)));
        // BinaryWriter writes a string with a 7-bit encoded length prefix followed by its UTF-8
        // bytes, so "hi" becomes 02 68 69.
        _writers.Add(typeof(string), (writer, parameter) => writer.Write((string)parameter));
        _writers.Add(typeof(byte[]), (writer, parameter) =>
        {
            byte[] array = (byte[])parameter;
            // An array longer than 32767 bytes makes Convert.ToInt16 throw OverflowException
            // before anything of the array is written.
            writer.Write(Convert.ToInt16(array.Length));
            writer.Write(array);
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterReader<T>(Func<BinaryReader, object> readMethod)
    {
        Type typeFromHandle = typeof(T);
        // Duplicates throw instead of replacing, so a built-in type such as int cannot be
        // overridden.
        if (_readers.ContainsKey(typeFromHandle))
        {
            throw new Exception($"Deserialization method for type {typeFromHandle} is already registered");
        }
        _readers.Add(typeFromHandle, readMethod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterWriter<T>(Action<BinaryWriter, object> writeMethod)
    {
        Type typeFromHandle = typeof(T);
        if (_writers.ContainsKey(typeFromHandle))
        {
            throw new Exception($"Deserialization method for type {typeFromHandle} is already registered");
        }
        _writers.Add(typeFromHandle, writeMethod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterHandler(byte id, Delegate handler)
    {
        if (_handlers.ContainsKey(id))
        {
            throw new KeyNotFoundException($"A package with the ID: {id} is already defined");
        }
        // The delegate type's Invoke MethodInfo is stored because its parameters, not the handler
        // target's, describe the frame.
        _handlers.Add(id, new HandlerEntry
        {
            Id = id,
            Handler = handler,
            Method = handler.GetType().GetMethod("Invoke")
        });
    }

    public void RemoveHandler(byte type)
    {
        // Removing an unknown id does nothing.
        if (_handlers.ContainsKey(type))
        {
            _handlers.Remove(type);
        }
    }

    public void ClearHandlers()
    {
        _handlers?.Clear();
    }

    private object[] ReadParameters(byte messageId, BinaryReader reader)
    {
        // The iterator is lazy: Count() runs every type check before any byte is read, and each
        // ElementAt call re-enumerates from the start.
        IEnumerable<Type> enumerable = GetParameterTypes(messageId);
        object[] array = new object[enumerable.Count()];
        for (int i = 0; i < array.Length; i++)
        {
            Type key = enumerable.ElementAt(i);
            array[i] = _readers[key].Invoke(reader);
        }
        return array;
    }

    public int SerializeMessage(byte messageId, out byte[] data, params object[] parameters)
    {
        EnsureRegistered(messageId);
        IEnumerable<Type> enumerable = GetParameterTypes(messageId);
        using (BinaryWriter binaryWriter = new BinaryWriter(new MemoryStream()))
        {
            binaryWriter.Write(Convert.ToByte(messageId));
            // The loop runs over the supplied arguments, so an argument beyond the handler's
            // parameter count makes ElementAt throw ArgumentOutOfRangeException. For
            // Action<int,string> with id 3, arguments (7, "hi") give 03, 07 00 00 00
            // (little-endian), 02 68 69: 8 bytes, and the method returns 8.
            for (int i = 0; i < parameters.Length; i++)
            {
                _writers[enumerable.ElementAt(i)](binaryWriter, parameters[i]);
            }
            data = (binaryWriter.BaseStream as MemoryStream).ToArray();
        }
        return data.Length;
    }

    public void DispatchMessage(byte[] data)
    {
        // A null frame is ignored, but an empty array makes ReadByte throw EndOfStreamException.
        if (data == null)
        {
            return;
        }
        using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
        {
            byte key = reader.ReadByte();
            EnsureRegistered(key);
            // Bytes left over after the last parameter are ignored.
            object[] parameters = ReadParameters(key, reader);
            // DynamicInvoke wraps exceptions thrown by the handler in TargetInvocationException
            // and discards any return value.
            _handlers[key].Handler.DynamicInvoke(parameters);
        }
    }

    public void EnqueueMessage(byte messageId, params object[] parameters)
    {
        // If serialization throws, nothing is queued.
        SerializeMessage(messageId, out var data, parameters);
        _outbox.Enqueue(data);
    }

    public byte[] DequeueMessage()
    {
        // Returns null when empty. Otherwise frames come out in the order they were enqueued.
        if (_outbox.Count <= 0)
        {
            return null;
        }
        return _outbox.Dequeue();
    }

    public void ClearOutbox()
    {
        _outbox.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EnsureRegistered(byte messageId)
    {
        if (!_handlers.ContainsKey(messageId))
        {
            throw new KeyNotFoundException($"Package of ID {messageId} is not defined");
        }
    }

    private IEnumerable<Type> GetParameterTypes(byte messageId)
    {
        // These checks run only while a caller enumerates, so a failure surfaces inside
        // ReadParameters or SerializeMessage rather than here.
        ParameterInfo[] parameterInfos = _handlers[messageId].Method.GetParameters();
        for (int i = 0; i < parameterInfos.Length; i++)
        {
            ParameterInfo parameterInfo = parameterInfos[i];
            if (!_readers.ContainsKey(parameterInfo.ParameterType))
            {
                throw new ArgumentException($"Package data of ID {messageId} contains unsupported type {parameterInfo.ParameterType}");
            }
            // Both directions are required even if a message is only ever sent or only ever
            // received.
            if (!_writers.ContainsKey(parameterInfo.ParameterType))
            {
                throw new ArgumentException($"Package data of ID {messageId} contains unsupported type {parameterInfo.ParameterType}");
            }
            yield return parameterInfo.ParameterType;
        }
    }

    private struct HandlerEntry
    {
        public int Id;

        /// <summary>
        /// This is the delegate type's Invoke method, used only for its parameter list. The call
        /// itself goes through Handler.
        /// </summary>
        public MethodInfo Method;

        public Delegate Handler;
    }
}
