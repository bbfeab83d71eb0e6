// Stand-in for the framework's Transfer value tree (the integration wire format), JSON through Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuabeNix.Data
{
	[Serializable, JsonConverter(typeof(TransferJsonConverter))]
	public abstract class Transfer
	{
		public virtual string TypeName => null;
		public virtual string StringValue => null;
		public bool BoolValue => StringValue is string s && (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase));
		public virtual byte[] BinaryValue => StringValue == null ? null : Convert.FromBase64String(StringValue);
		public bool IsMap => this is TransferMap;
		public virtual IEnumerable<Transfer> ListItems => Enumerable.Empty<Transfer>();
		public virtual Transfer this[string key] => null;
		public string AsJson => ToJson().ToString(Newtonsoft.Json.Formatting.None);

		public virtual void Add(string key, object value, bool flag = false) => throw new InvalidOperationException($"{GetType().Name} has no keys");
		public override string ToString() => AsJson;
		internal abstract JToken ToJson();

		public static Transfer From(object value)
		{
			switch (value)
			{
				case null:
					return new TransferNull();
				case Transfer transfer:
					return transfer;
				case byte[] bytes:
					return new TransferBinary(bytes);
				case bool b:
					return new TransferString(b ? "true" : "false");
				case DateTime d:
					return new TransferString(d.ToString("o", CultureInfo.InvariantCulture));
				case string s:
					return new TransferString(s);
				case IEnumerable items:
					return new TransferList(items.Cast<object>().Select(From));
				default:
					return new TransferString(value.AsString());
			}
		}

		internal static Transfer FromJson(JToken token)
		{
			switch (token)
			{
				case JObject map:
					var result = new TransferMap((string) map["$type"]);
					foreach (var property in map.Properties().Where(p => p.Name != "$type"))
					{
						result.Add(property.Name, FromJson(property.Value));
					}
					return result;
				case JArray list:
					return new TransferList(list.Select(FromJson));
				case JValue value when value.Type == JTokenType.Null || value.Type == JTokenType.Undefined:
					return new TransferNull();
				case JValue value when value.Type == JTokenType.Boolean:
					return new TransferString((bool) value ? "true" : "false");
				case JValue value when value.Type == JTokenType.Date:
					return new TransferString(((DateTime) value).ToString("o", CultureInfo.InvariantCulture));
				default:
					return new TransferString(Convert.ToString(((JValue) token).Value, CultureInfo.InvariantCulture));
			}
		}
	}

	[Serializable]
	public sealed class TransferMap : Transfer
	{
		readonly string _typeName;
		readonly Dictionary<string, Transfer> _items = new Dictionary<string, Transfer>();

		public TransferMap(string typeName)
		{
			_typeName = typeName;
		}

		public override string TypeName => _typeName;
		public override IEnumerable<Transfer> ListItems => _items.Values;
		public override Transfer this[string key] => _items.TryGetValue(key, out var value) ? value : null;
		public override void Add(string key, object value, bool flag = false) => _items[key] = From(value);

		internal override JToken ToJson()
		{
			var result = new JObject();
			if (_typeName != null)
			{
				result["$type"] = _typeName;
			}
			foreach (var item in _items)
			{
				result[item.Key] = item.Value.ToJson();
			}
			return result;
		}
	}

	[Serializable]
	public sealed class TransferList : Transfer
	{
		readonly List<Transfer> _items;

		public TransferList(IEnumerable<Transfer> items)
		{
			_items = items.ToList();
		}

		public override IEnumerable<Transfer> ListItems => _items;
		internal override JToken ToJson() => new JArray(_items.Select(i => i.ToJson()));
	}

	[Serializable]
	public sealed class TransferBinary : Transfer
	{
		readonly byte[] _bytes;

		public TransferBinary(byte[] bytes)
		{
			_bytes = bytes;
		}

		public override byte[] BinaryValue => _bytes;
		public override string StringValue => Convert.ToBase64String(_bytes);
		internal override JToken ToJson() => new JValue(StringValue);
	}

	[Serializable]
	public sealed class TransferString : Transfer
	{
		readonly string _value;

		public TransferString(string value)
		{
			_value = value;
		}

		public override string StringValue => _value;
		internal override JToken ToJson() => new JValue(_value);
	}

	[Serializable]
	public sealed class TransferNull : Transfer
	{
		internal override JToken ToJson() => JValue.CreateNull();
	}

	public abstract class TransferFormat
	{
		public static TransferFormatJson Json { get; } = new TransferFormatJson();
		public abstract Transfer ParseOrDefault(string text);
	}

	public sealed class TransferFormatJson : TransferFormat
	{
		public override Transfer ParseOrDefault(string text)
		{
			try
			{
				if (string.IsNullOrEmpty(text))
				{
					return null;
				}
				using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
				{
					return Transfer.FromJson(JToken.ReadFrom(reader));
				}
			}
			catch (JsonException)
			{
				return null;
			}
		}
	}

	public sealed class TransferJsonConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType) => typeof(Transfer).IsAssignableFrom(objectType);
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => new JValue(((Transfer) value).AsJson).WriteTo(writer);

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
			reader.TokenType == JsonToken.Null ? null : TransferFormat.Json.ParseOrDefault((string) reader.Value) ?? new TransferNull();
	}
}
