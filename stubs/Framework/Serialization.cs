// Stand-in for the framework's object streamer (JSON through Newtonsoft.Json) and gzip helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace QuabeNix.Serialization
{
	public static class Compression
	{
		public static byte[] CompressToGzip(byte[] data)
		{
			using (var output = new MemoryStream())
			{
				using (var gzip = new GZipStream(output, CompressionMode.Compress))
				{
					gzip.Write(data, 0, data.Length);
				}
				return output.ToArray();
			}
		}

		public static bool IsGzipBytes(this byte[] data) => data != null && data.Length > 2 && data[0] == 0x1f && data[1] == 0x8b;

		public static byte[] DecompressFromGzip(this byte[] data)
		{
			using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
			using (var output = new MemoryStream())
			{
				input.CopyTo(output);
				return output.ToArray();
			}
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class StreamableAttribute : Attribute
	{
	}

	public interface IStreamable
	{
		void StreamObject(IStreamableWriter writer);
	}

	public interface IStreamableReader
	{
		T Read<T>();
	}

	public interface IStreamableWriter
	{
		void Write<T>(T value);
	}

	public class Streamer
	{
		static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			TypeNameHandling = TypeNameHandling.Auto,
			TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
			ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			DateParseHandling = DateParseHandling.None,
			ContractResolver = new StreamableContractResolver(),
			Converters = { new StreamableConverter() },
		};

		public byte[] Serialize(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, typeof(object), Settings));

		public T Deserialize<T>(byte[] data, bool decompress = true)
		{
			if (data.IsGzipBytes())
			{
				data = data.DecompressFromGzip();
			}
			return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data), Settings);
		}

		// No type streamed here reads a context; `using (null)` is a no-op.
		public IDisposable SetContext(object context) => null;
	}

	// Writes public settable members plus every [Streamable] member of the type and its bases, private ones and
	// get-only auto-properties (through their backing fields) included.
	sealed class StreamableContractResolver : DefaultContractResolver
	{
		const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

		protected override JsonObjectContract CreateObjectContract(Type objectType)
		{
			var contract = base.CreateObjectContract(objectType);
			if (contract.DefaultCreator == null && contract.CreatorParameters.Count == 0 && !objectType.IsAbstract && !objectType.IsInterface)
			{
				contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
			}
			return contract;
		}

		protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
		{
			var result = base.CreateProperties(type, memberSerialization).ToList();
			for (var t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (var member in t.GetMembers(Declared).Where(m => m.IsDefined(typeof(StreamableAttribute), true) && (m is PropertyInfo || m is FieldInfo)))
				{
					if (result.Any(p => p.UnderlyingName == member.Name && p.DeclaringType == t || p.PropertyName == member.Name))
					{
						var existing = result.First(p => p.PropertyName == member.Name);
						MakeWritable(existing, member, t);
						continue;
					}
					var property = CreateProperty(member, memberSerialization);
					property.Readable = true;
					property.Ignored = false;
					MakeWritable(property, member, t);
					result.Add(property);
				}
			}
			foreach (var property in result.Where(p => !p.Writable))
			{
				var member = type.GetProperty(property.UnderlyingName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				if (member != null)
				{
					MakeWritable(property, member, member.DeclaringType);
				}
			}
			return result.Where(p => p.Writable && p.Readable).ToList();
		}

		static void MakeWritable(JsonProperty property, MemberInfo member, Type declaringType)
		{
			property.Readable = true;
			if (member is PropertyInfo p && p.GetSetMethod(true) == null)
			{
				var field = declaringType.GetField($"<{p.Name}>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
				if (field == null)
				{
					return;
				}
				var getter = property.ValueProvider;
				var fieldProvider = new ReflectionValueProvider(field);
				property.ValueProvider = new SplitValueProvider(getter, fieldProvider);
			}
			else if (member is PropertyInfo || member is FieldInfo)
			{
				property.ValueProvider = new ReflectionValueProvider(member);
			}
			property.Writable = true;
		}

		sealed class SplitValueProvider : IValueProvider
		{
			readonly IValueProvider _get;
			readonly IValueProvider _set;

			public SplitValueProvider(IValueProvider get, IValueProvider set)
			{
				_get = get;
				_set = set;
			}

			public object GetValue(object target) => _get.GetValue(target);
			public void SetValue(object target, object value) => _set.SetValue(target, value);
		}
	}

	// IStreamable objects are written as {"$type", "$values"} from StreamObject and read back through their
	// (IStreamableReader) constructor.
	sealed class StreamableConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType) => typeof(IStreamable).IsAssignableFrom(objectType);

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var values = new Writer(serializer);
			((IStreamable) value).StreamObject(values);
			var type = value.GetType();
			new JObject { ["$type"] = $"{type.FullName}, {type.Assembly.GetName().Name}", ["$values"] = values.Items }.WriteTo(writer);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}
			var json = JObject.Load(reader);
			var type = Type.GetType((string) json["$type"], true);
			var constructor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IStreamableReader) }, null)
				?? throw new JsonSerializationException($"{type} has no (IStreamableReader) constructor");
			return constructor.Invoke(new object[] { new Reader((JArray) json["$values"], serializer) });
		}

		sealed class Writer : IStreamableWriter
		{
			readonly JsonSerializer _serializer;

			public Writer(JsonSerializer serializer)
			{
				_serializer = serializer;
			}

			public JArray Items { get; } = new JArray();

			public void Write<T>(T value)
			{
				using (var token = new JTokenWriter())
				{
					_serializer.Serialize(token, value, typeof(T));
					Items.Add(token.Token ?? JValue.CreateNull());
				}
			}
		}

		sealed class Reader : IStreamableReader
		{
			readonly JArray _items;
			readonly JsonSerializer _serializer;
			int _next;

			public Reader(JArray items, JsonSerializer serializer)
			{
				_items = items;
				_serializer = serializer;
			}

			public T Read<T>()
			{
				using (var reader = _items[_next++].CreateReader())
				{
					return _serializer.Deserialize<T>(reader);
				}
			}
		}
	}
}
