/*
 * Gives message classes their protobuf encoding by walking their field descriptors rather than
 * through code written per field. The descriptor is found lazily in WorkerReflection by CLR type.
 * WriteTo and CalculateSize walk the same Present values through matching switches, so the
 * computed size matches the bytes written. MergeFrom maps each incoming tag back to a field and
 * saves the value through Store. MergeFrom(T), Clone, Equals and GetHashCode all go through the
 * serialised bytes, so each call costs a full encode.
 */
using System.Collections;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace HetznerBackup.Contracts.V1;

/// <summary>
/// The wire work of every message but <see cref="SaveJobRequest"/>: each field is read and written
/// through its descriptor's accessor, in field-number order, as proto3 encodes it. A field at its
/// default ("", 0, false, enum 0, null) is not written; unknown tags are skipped.
/// </summary>
public abstract class WorkerMessage<T> : IMessage<T>
    where T : WorkerMessage<T>, new()
{
    /// <summary>
    /// Two threads may both run the lookup on first use; each stores the same descriptor.
    /// </summary>
    private static MessageDescriptor? _descriptor;

    /// <summary>Reads no descriptor: WorkerReflection's static constructor reads this.</summary>
    public static MessageParser<T> Parser { get; } = new(() => new T());

    /// <summary>
    /// Looked up on first use, never in a static initialiser, since building WorkerReflection's
    /// descriptor reads <see cref="Parser"/>.
    /// </summary>
    public static MessageDescriptor Descriptor =>
        _descriptor ??= WorkerReflection.Descriptor.MessageTypes.First(type => type.ClrType == typeof(T));

    MessageDescriptor IMessage.Descriptor => Descriptor;

    /// <summary>
    /// Writing fields in ascending field-number order makes equal messages produce identical bytes,
    /// which Equals and GetHashCode rely on.
    /// </summary>
    private static IEnumerable<FieldDescriptor> Fields => Descriptor.Fields.InFieldNumberOrder();

    public void WriteTo(CodedOutputStream output)
    {
        foreach (var field in Fields)
        {
            // A repeated field yields one value per item, so each item is written with its own tag
            // (the unpacked form), and MergeFrom appends the items one tag at a time.
            foreach (var value in Present(field))
            {
                // This wire type must be the one MergeFrom expects from WireTypeOf, or the reader
                // skips the field.
                output.WriteTag(field.FieldNumber, WireTypeOf(field));
                switch (field.FieldType)
                {
                    case FieldType.String: output.WriteString((string)value); break;
                    case FieldType.Int32: output.WriteInt32((int)value); break;
                    case FieldType.Int64: output.WriteInt64((long)value); break;
                    case FieldType.Double: output.WriteDouble((double)value); break;
                    case FieldType.Bool: output.WriteBool((bool)value); break;
                    case FieldType.Enum: output.WriteEnum(Convert.ToInt32(value)); break;
                    // WriteMessage writes the nested message's size, from its CalculateSize,
                    // before its bytes.
                    case FieldType.Message: output.WriteMessage((IMessage)value); break;
                    default: throw new NotSupportedException($"{field.FullName}: {field.FieldType}");
                }
            }
        }
    }

    public int CalculateSize()
    {
        var size = 0;
        foreach (var field in Fields)
        {
            foreach (var value in Present(field))
            {
                // Each entry counts the tag plus the value. For example, field 1 holding "abc"
                // takes a 1-byte tag, a 1-byte length and 3 bytes of text, which is 5.
                size += CodedOutputStream.ComputeTagSize(field.FieldNumber) + field.FieldType switch
                {
                    FieldType.String => CodedOutputStream.ComputeStringSize((string)value),
                    FieldType.Int32 => CodedOutputStream.ComputeInt32Size((int)value),
                    FieldType.Int64 => CodedOutputStream.ComputeInt64Size((long)value),
                    FieldType.Double => CodedOutputStream.ComputeDoubleSize((double)value),
                    FieldType.Bool => CodedOutputStream.ComputeBoolSize((bool)value),
                    FieldType.Enum => CodedOutputStream.ComputeEnumSize(Convert.ToInt32(value)),
                    FieldType.Message => CodedOutputStream.ComputeMessageSize((IMessage)value),
                    _ => throw new NotSupportedException($"{field.FullName}: {field.FieldType}"),
                };
            }
        }

        return size;
    }

    public void MergeFrom(CodedInputStream input)
    {
        uint tag;
        // ReadTag gives 0 at the end of the input, or at the end of a nested message's length
        // while ReadMessage is reading it.
        while ((tag = input.ReadTag()) != 0)
        {
            var field = Descriptor.FindFieldByNumber(WireFormat.GetTagFieldNumber(tag));
            // Unknown field numbers and wire-type mismatches are skipped and not kept, so
            // re-encoding a message drops them. For example, tag 10 is field 1 with wire type 2,
            // and it is accepted only if field 1 is a string or a message.
            if (field is null || WireFormat.GetTagWireType(tag) != WireTypeOf(field))
            {
                input.SkipLastField();
                continue;
            }

            var accessor = field.Accessor;
            if (field.FieldType == FieldType.Message)
            {
                // A singular message that is already set gets merged into, as protobuf does with
                // repeated occurrences of one field. A repeated field always gets a new instance
                // to append.
                var message = (field.IsRepeated ? null : (IMessage?)accessor.GetValue(this))
                    ?? (IMessage)Activator.CreateInstance(field.MessageType.ClrType)!;
                input.ReadMessage(message);
                Store(field, message);
                continue;
            }

            // Enum numbers are turned into the field's CLR enum type so the accessor receives the
            // type it expects, even for numbers the enum does not name.
            object value = field.FieldType switch
            {
                FieldType.String => input.ReadString(),
                FieldType.Int32 => input.ReadInt32(),
                FieldType.Int64 => input.ReadInt64(),
                FieldType.Double => input.ReadDouble(),
                FieldType.Bool => input.ReadBool(),
                FieldType.Enum => Enum.ToObject(field.EnumType.ClrType, input.ReadEnum()),
                _ => throw new NotSupportedException($"{field.FullName}: {field.FieldType}"),
            };
            Store(field, value);
        }
    }

    /// <summary>Set fields of <paramref name="message"/> overwrite these; repeated ones are appended.</summary>
    public void MergeFrom(T message)
    {
        if (message is not null)
        {
            this.MergeFrom(message.ToByteString());
        }
    }

    public T Clone()
    {
        var clone = new T();
        // Copying through bytes gives a deep copy: nested messages and lists come out as new
        // objects.
        clone.MergeFrom(this.ToByteString());
        return clone;
    }

    /// <summary>Two messages are equal when their fields are; for proto3 without maps that is their bytes.</summary>
    public bool Equals(T? other) =>
        other is not null && (ReferenceEquals(this, other) || this.ToByteString().Equals(other.ToByteString()));

    public override bool Equals(object? other) => Equals(other as T);

    public override int GetHashCode() => this.ToByteString().GetHashCode();

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    /// <summary>The values of a field that go on the wire: each item of a repeated one, else the value unless it is the default.</summary>
    private IEnumerable<object> Present(FieldDescriptor field)
    {
        var value = field.Accessor.GetValue(this);
        if (field.IsRepeated)
        {
            return ((IList)value).Cast<object>();
        }

        // A double is tested by its bits, so -0.0, which has the sign bit set, counts as present
        // and is written.
        var isDefault = value switch
        {
            null => true,
            string text => text.Length == 0,
            int number => number == 0,
            long number => number == 0,
            double number => BitConverter.DoubleToInt64Bits(number) == 0,
            bool flag => !flag,
            Enum member => Convert.ToInt32(member) == 0,
            _ => false,
        };
        return isDefault ? [] : [value!];
    }

    private void Store(FieldDescriptor field, object value)
    {
        if (field.IsRepeated)
        {
            ((IList)field.Accessor.GetValue(this)).Add(value);
        }
        else
        {
            field.Accessor.SetValue(this, value);
        }
    }

    /// <summary>
    /// Int32, Int64, Bool and Enum all travel as varints, and Double as 8 fixed bytes.
    /// </summary>
    private static WireFormat.WireType WireTypeOf(FieldDescriptor field) => field.FieldType switch
    {
        FieldType.String or FieldType.Message => WireFormat.WireType.LengthDelimited,
        FieldType.Double => WireFormat.WireType.Fixed64,
        _ => WireFormat.WireType.Varint,
    };
}
