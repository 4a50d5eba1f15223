/*
 * Converts SecureValue<T> to and from JSON with Newtonsoft.Json. Writing emits only the wrapped
 * Value as a plain token. Reading accepts either that plain token or an object with one property,
 * and converts the token's value to T. Any error while reading is logged to the Unity console and
 * gives null rather than propagating.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

public class SecureValueConverter<T> : JsonConverter {
    public SecureValueConverter() {

    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        writer.WriteValue(((SecureValue<T>)value).Value);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
        try {
            if (reader.TokenType == JsonToken.StartObject) {
                // Steps past the opening brace; the property name is checked but never compared,
                // so any single key is accepted.
                reader.Read();
                if (reader.TokenType != JsonToken.PropertyName) {
                    throw new JsonReaderException("Error reading Token type at depth " + reader.Depth + " should have found a property name");
                }
                reader.Read();
                // The token's value is converted to T, so a JSON integer, read as long, fits an int T.
                var resValue = new SecureValue<T>(ToT(reader.Value));
                reader.Read();
                if (reader.TokenType != JsonToken.EndObject) {
                    throw new JsonReaderException("Error reading Token type at depth " + reader.Depth + " should have found an object end");
                }
                return resValue;
            }

            // A bare scalar, the form WriteJson produces, is wrapped directly.
            return new SecureValue<T>(ToT(reader.Value));
        } catch (Exception ex) {
            Debug.Log(ex);
            return null;
        }
    }

    private static T ToT(object value) {
        // A null value or one already of type T is cast without Convert.ChangeType.
        if (value == null || value is T) {
            return (T)value;
        }
        // For example, a long 5 becomes an int 5 when T is int.
        return (T)Convert.ChangeType(value, typeof(T));
    }

    public override bool CanConvert(Type objectType) {
        return objectType == typeof(SecureValue<T>);
    }
}
