/*
 * Declares public option enums, interfaces and delegate signatures in the Newtonsoft.Json
 * namespaces, without any logic. The Flags enums combine bits, so members such as All or
 * IgnoreAndPopulate stand for unions of other members. The delegates in the Serialization
 * namespace fix the signatures used for extension data, constructors and serialization callbacks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace Newtonsoft.Json
{
    /// <summary>
    /// Rent hands out an array and Return takes one back, so each rented array is meant to go back
    /// through Return.
    /// </summary>
    public interface IArrayPool<T>
    {
        T[] Rent(int minimumLength);

        void Return(T[] array);
    }

    /// <summary>
    /// No explicit values, so None is 0, DateTime 1 and DateTimeOffset 2.
    /// </summary>
    public enum DateParseHandling
    {
        None,
        DateTime,
        DateTimeOffset
    }

    public enum DateFormatHandling
    {
        IsoDateFormat = 0,

        MicrosoftDateFormat = 1
    }

    public enum DateTimeZoneHandling
    {
        Local = 0,

        Utc = 1,

        Unspecified = 2,

        RoundtripKind = 3
    }

    public enum Formatting
    {
        None,

        Indented
    }

    public enum FloatFormatHandling
    {
        String,

        Symbol,

        DefaultValue
    }

    public enum FloatParseHandling
    {
        Double,

        Decimal
    }

    /// <summary>
    /// IgnoreAndPopulate is 1 | 2 = 3, so HasFlag(Ignore) and HasFlag(Populate) are both true for
    /// it.
    /// </summary>
    [Flags]
    public enum DefaultValueHandling
    {
        Include = 0,

        Ignore = 1,

        Populate = 2,

        IgnoreAndPopulate = Ignore | Populate
    }

    /// <summary>
    /// All is 1 | 2 = 3, which covers both Objects and Arrays.
    /// </summary>
    [Flags]
    public enum PreserveReferencesHandling
    {
        None = 0,

        Objects = 1,

        Arrays = 2,

        All = Objects | Arrays
    }

    /// <summary>
    /// Auto (4) is a separate bit that All (3) leaves out, so All | Auto is 7 and All.HasFlag(Auto)
    /// is false.
    /// </summary>
    [Flags]
    public enum TypeNameHandling
    {
        None = 0,

        Objects = 1,

        Arrays = 2,

        All = Objects | Arrays,

        Auto = 4
    }

    public enum ReferenceLoopHandling
    {
        Error = 0,

        Ignore = 1,

        Serialize = 2
    }

    public enum MissingMemberHandling
    {
        Ignore = 0,

        Error = 1
    }

    public enum ObjectCreationHandling
    {
        Auto = 0,

        Reuse = 1,

        Replace = 2
    }

    public enum NullValueHandling
    {
        Include = 0,

        Ignore = 1
    }

    /// <summary>
    /// Implicit values 0–3 make Default the zero value.
    /// </summary>
    public enum Required
    {
        Default,

        AllowNull,

        Always,

        DisallowNull
    }

    public enum MetadataPropertyHandling
    {
        Default = 0,

        ReadAhead = 1,

        Ignore = 2
    }

    /// <summary>
    /// Default is 0 because no values are given.
    /// </summary>
    public enum StringEscapeHandling
    {
        Default,

        EscapeNonAscii,

        EscapeHtml
    }

    public enum ConstructorHandling
    {
        Default = 0,

        AllowNonPublicDefaultConstructor = 1
    }

    public interface IJsonLineInfo
    {
        bool HasLineInfo();

        int LineNumber { get; }

        int LinePosition { get; }
    }

    public enum MemberSerialization
    {
        OptOut = 0,

        OptIn = 1,

        Fields = 2
    }
}

namespace Newtonsoft.Json.Linq
{
    /// <summary>
    /// Specifies how line information is handled when loading JSON.
    /// </summary>
    public enum LineInfoHandling
    {
        Ignore = 0,

        Load = 1
    }

    /// <summary>
    /// Specifies how JSON comments are handled when loading JSON.
    /// </summary>
    public enum CommentHandling
    {
        /// <summary>
        /// Comments are ignored.
        /// </summary>
        Ignore = 0,

        /// <summary>
        /// The JSON comment values are loaded as a <see cref="JValue"/> with a type of <see cref="JTokenType.Comment"/>.
        /// </summary>
        Load = 1
    }

    public enum MergeArrayHandling
    {
        Concat = 0,

        Union = 1,

        Replace = 2,

        Merge = 3
    }

    /// <summary>
    /// Ignore is 0, so HasFlag(Ignore) is true for every value, including Merge; test for Ignore
    /// with == instead.
    /// </summary>
    [Flags]
    public enum MergeNullValueHandling
    {
        Ignore = 0,

        Merge = 1
    }
}

namespace Newtonsoft.Json.Serialization
{
    /// <summary>
    /// Returns key/value pairs typed as object, so the consumer must cast both parts.
    /// </summary>
    public delegate IEnumerable<KeyValuePair<object, object>> ExtensionDataGetter(object o);

    public delegate void ExtensionDataSetter(object o, string key, object value);

    /// <summary>
    /// Resolves a <see cref="JsonContract"/> for a given <see cref="Type"/>.
    /// </summary>
    public interface IContractResolver
    {
        JsonContract ResolveContract(Type type);
    }

    /// <summary>
    /// Provides methods for getting and setting values for a member on an object.
    /// </summary>
    public interface IValueProvider
    {
        void SetValue(object target, object value);

        object GetValue(object target);
    }

    /// <summary>
    /// Arguments arrive through params, so any number of them can be passed, including none.
    /// </summary>
    public delegate object ObjectConstructor<T>(params object[] args);

    public delegate void SerializationCallback(object o, StreamingContext context);

    /// <summary>
    /// Carries an ErrorContext beyond what SerializationCallback takes, for reporting a failure on
    /// object o.
    /// </summary>
    public delegate void SerializationErrorCallback(object o, StreamingContext context, ErrorContext errorContext);
}
