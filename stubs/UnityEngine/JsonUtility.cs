// Stand-in for the Unity engine: JsonUtility through Newtonsoft.Json, with Unity's rules of what is
// written: public instance fields (base class first), never properties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine;

public static class JsonUtility
{
    static readonly JsonSerializerSettings settings = new JsonSerializerSettings
    {
        ContractResolver = new FieldsResolver(),
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        ObjectCreationHandling = ObjectCreationHandling.Replace
    };

    public static string ToJson(object obj)
    {
        return ToJson(obj, false);
    }

    public static string ToJson(object obj, bool prettyPrint)
    {
        if (obj == null)
        {
            return "";
        }
        var text = new StringWriter();
        // Unity indents pretty output by four spaces.
        using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
        {
            JsonSerializer.Create(settings).Serialize(writer, obj);
        }
        return text.ToString();
    }

    public static T FromJson<T>(string json)
    {
        object obj = FromJson(json, typeof(T));
        return obj == null ? default : (T)obj;
    }

    // Unity runs no constructor, so fields missing from the text keep default values, not initializers.
    public static object FromJson(string json, Type type)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }
        // Any type is built here without complaint, unlike Unity, which throws ArgumentException
        // for MonoBehaviour and ScriptableObject types and points callers to FromJsonOverwrite.
        object obj = FormatterServices.GetUninitializedObject(type);
        FromJsonOverwrite(json, obj);
        return obj;
    }

    public static void FromJsonOverwrite(string json, object objectToOverwrite)
    {
        try
        {
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
        }
        catch (JsonException e)
        {
            throw new ArgumentException("JSON parse error: " + e.Message, e);
        }
    }

    sealed class FieldsResolver : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            var chain = new List<Type>();
            for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
            {
                chain.Insert(0, t);
            }
            var members = new List<MemberInfo>();
            foreach (var t in chain)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only public fields pass here. Unity also writes private fields marked
                    // [SerializeField] and needs [Serializable] on nested class types, and this
                    // filter checks for neither.
                    if (!f.IsInitOnly && !f.IsNotSerialized && f.IsPublic)
                    {
                        members.Add(f);
                    }
                }
            }
            return members;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            property.Readable = true;
            property.Writable = true;
            return property;
        }
    }
}
