/*
 * Declares internal contracts for a JSON node tree, with no logic: IJsonNode is the base shape
 * (kind, name, parent, children, attributes, value, path). IJsonPathNode, INamespacedNode,
 * IJsonNodeBuilder and IJsonScalar each extend IJsonNode with path, namespace, building or scalar
 * formatting members. IPropertyBag and IJsonArray instead extend the non-generic collection
 * interfaces. The enums and delegates supply option values and callback shapes that code using
 * these contracts can share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace JsonNodes
{
    internal interface IJsonPathNode : IJsonNode
    {
        void Attach(IJsonNode node);

        string ResolvePath(string path);

        /// <summary>
        /// Lets a caller tell a root node apart without walking Parent.
        /// </summary>
        bool IsRoot { get; }
    }

    /// <summary>
    /// The values rise from 0 to 3, so comparing the underlying ints orders Low &lt; Normal &lt;
    /// High &lt; Critical.
    /// </summary>
    internal enum Priority
    {
        Low = 0,

        Normal = 1,

        High = 2,

        Critical = 3
    }

    /// <summary>
    /// A parameterless factory, so creating a T can be put off until the delegate is invoked.
    /// </summary>
    internal delegate T NodeFactory<T>();

    internal enum Direction
    {
        Unset = 0,

        First = 1,

        Second = 2,

        Last = 3
    }

    /// <summary>
    /// Unknown is 0, so a field of this type that was never assigned reads as Unknown.
    /// </summary>
    internal enum ErrorKind
    {
        Unknown = 0,

        Syntax = 1,

        Type = 2,

        Range = 3,

        Overflow = 4,

        Missing = 5,

        Duplicate = 6,

        Invalid = 7,

        Timeout = 8,

        Internal = 9
    }

    /// <summary>
    /// Each member's value equals its two-digit suffix, so casting an int n from 0 to 41 gives
    /// OptionNN; for example, 7 gives Option07.
    /// </summary>
    internal enum MenuOption
    {
        Option00 = 0,
        Option01 = 1,
        Option02 = 2,
        Option03 = 3,
        Option04 = 4,
        Option05 = 5,
        Option06 = 6,
        Option07 = 7,
        Option08 = 8,
        Option09 = 9,
        Option10 = 10,
        Option11 = 11,
        Option12 = 12,
        Option13 = 13,
        Option14 = 14,
        Option15 = 15,
        Option16 = 16,
        Option17 = 17,
        Option18 = 18,
        Option19 = 19,
        Option20 = 20,
        Option21 = 21,
        Option22 = 22,
        Option23 = 23,
        Option24 = 24,
        Option25 = 25,
        Option26 = 26,
        Option27 = 27,
        Option28 = 28,
        Option29 = 29,
        Option30 = 30,
        Option31 = 31,
        Option32 = 32,
        Option33 = 33,
        Option34 = 34,
        Option35 = 35,
        Option36 = 36,
        Option37 = 37,
        Option38 = 38,
        Option39 = 39,
        Option40 = 40,
        Option41 = 41
    }

    internal interface INamespacedNode : IJsonNode
    {
        string Prefix { get; }

        string NamespaceUri { get; }

        string LocalName { get; }

        string Identifier { get; }
    }

    /// <summary>
    /// The values rise from None (0) to Fatal (8), so a threshold test such as level &gt;=
    /// Severity.Warning selects Warning, Error, Critical and Fatal.
    /// </summary>
    internal enum Severity
    {
        None = 0,

        Trace = 1,

        Debug = 2,

        Info = 3,

        Notice = 4,

        Warning = 5,

        Error = 6,

        Critical = 7,

        Fatal = 8
    }

    /// <summary>
    /// Because args is params, callers may pass any number of extra arguments, including none,
    /// which arrives as an empty array.
    /// </summary>
    internal delegate TResult NodeInvoker<T, TResult>(T target, params object[] args);

    /// <summary>
    /// Backed by byte, so each value fits in one byte; casting a byte other than 0–5 or 128 gives
    /// an unnamed value.
    /// </summary>
    internal enum BsonBinarySubType : byte
    {
        Generic = 0,

        Function = 1,

        [Obsolete("This type has been deprecated in the BSON specification. Use Binary instead.")]
        OldBinary = 2,

        [Obsolete("This type has been deprecated in the BSON specification. Use Uuid instead.")]
        OldUuid = 3,

        Uuid = 4,

        Md5 = 5,

        UserDefined = 128
    }

    /// <summary>
    /// Built on the non-generic IDictionary, so keys and values are object and callers must cast
    /// what they read.
    /// </summary>
    internal interface IPropertyBag : IDictionary, ICollection, IEnumerable
    {
        object Metadata { get; }
    }

    /// <summary>
    /// Select and Set each have an overload that also takes a prefix, and Select returns the
    /// narrower IJsonPathNode while the other builders return IJsonNode.
    /// </summary>
    internal interface IJsonNodeBuilder : IJsonNode
    {
        IJsonNode Object(string text);

        IJsonNode Array(string text);

        IJsonNode Number(string value);

        IJsonNode String(string text);

        IJsonNode Null(string text);

        IJsonNode Link(string rel, string href, string title);

        IJsonNode Image(string name, string source, string alt, string title);

        IJsonNode Key(string key, string value);

        IJsonPathNode Select(string name);

        IJsonPathNode Select(string prefix, string path);

        IJsonNode Set(string name, string content);

        IJsonNode Set(string prefix, string path, string content);

        IJsonPathNode Root { get; }
    }

    internal enum RetryPolicy
    {
        None = 0,

        Once = 1,

        Twice = 2,

        Always = 3
    }

    /// <summary>
    /// Start is 0, so an unassigned TokenKind reads as Start.
    /// </summary>
    internal enum TokenKind
    {
        Start = 0,

        End = 1,

        Colon = 2,

        Comma = 3,

        Text = 4,

        Number = 5,

        Literal = 6,

        OpenBracket = 7,

        CloseBracket = 8
    }

    internal interface IJsonScalar : IJsonNode
    {
        string Raw { get; }

        string Format { get; set; }

        string Locale { get; set; }
    }

    /// <summary>
    /// Backed by sbyte; Maximum equals sbyte.MaxValue, and the numbered members 1 to 18 lie between
    /// Minimum (-1) and Maximum.
    /// </summary>
    internal enum Opcode : sbyte
    {
        Value1 = 1,
        Value2 = 2,
        Value3 = 3,
        Value4 = 4,
        Value5 = 5,
        Value6 = 6,
        Value7 = 7,
        Value8 = 8,
        Value9 = 9,
        Value10 = 10,
        Value11 = 11,
        Value12 = 12,
        Value13 = 13,
        Value14 = 14,
        Value15 = 15,
        Value16 = 16,
        Value17 = 17,
        Value18 = 18,
        Minimum = -1,
        Maximum = 127
    }

    internal interface IJsonNode
    {
        /// <summary>
        /// The node kind reuses System.Xml's XmlNodeType instead of a JSON-specific enum.
        /// </summary>
        XmlNodeType NodeType { get; }

        string Name { get; }

        /// <summary>
        /// Exposed as a mutable List, so callers can change children directly as well as through
        /// Append.
        /// </summary>
        List<IJsonNode> Children { get; }

        List<IJsonNode> Attributes { get; }

        IJsonNode Parent { get; }

        string Value { get; set; }

        IJsonNode Append(IJsonNode child);

        string Path { get; }

        object Content { get; }
    }

    /// <summary>
    /// Built on the non-generic IList, so elements are object and must be cast.
    /// </summary>
    internal interface IJsonArray : IList, ICollection, IEnumerable
    {
        object Source { get; }
    }
}
