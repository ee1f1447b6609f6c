/*
 * A protocol-buffers message that carries the settings of one backup job to be saved: its
 * identity, connection, source and remote paths, mode, cron schedule, exclusion patterns, transfer
 * and deletion limits, retention counts and missed-run policy. Writing goes from WriteTo through
 * WriteRawMessage into InternalWriteTo, and reading goes from MergeFrom(CodedInputStream) through
 * ReadRawMessage into InternalMergeFrom, which dispatches on each wire tag. CalculateSize has to
 * predict exactly the bytes InternalWriteTo emits, so both use the same per-field conditions.
 * Default values (empty string, false, zero) are never written and never overwrite a set value on
 * merge, and unrecognised fields are kept in _unknownFields and written back out.
 */
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace HetznerBackup.Contracts.V1;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class SaveJobRequest : IMessage<SaveJobRequest>, IBufferMessage
{
    /// <summary>
    /// One parser instance is shared by all callers; its factory supplies an empty message for each
    /// parse to fill.
    /// </summary>
    private static readonly MessageParser<SaveJobRequest> _parser = new MessageParser<SaveJobRequest>(() => new SaveJobRequest());
    public static MessageParser<SaveJobRequest> Parser => _parser;

    /// <summary>
    /// The descriptor is looked up by position in WorkerReflection's message list, so this index
    /// depends on the order of messages there.
    /// </summary>
    public static MessageDescriptor Descriptor => WorkerReflection.Descriptor.MessageTypes[12];
    MessageDescriptor IMessage.Descriptor => Descriptor;

    /// <summary>
    /// Each wire tag used below is this field number shifted left by three, ORed with the wire
    /// type; for example, field 1 as a string is 1&lt;&lt;3|2 = 10, and field 4 as a bool is
    /// 4&lt;&lt;3|0 = 32.
    /// </summary>
    public const int IdFieldNumber = 1;
    public const int ConnectionIdFieldNumber = 2;
    public const int NameFieldNumber = 3;
    public const int EnabledFieldNumber = 4;
    public const int SourcePathFieldNumber = 5;
    public const int RemotePathFieldNumber = 6;
    public const int ModeFieldNumber = 7;
    public const int CronExpressionFieldNumber = 8;
    public const int ExclusionPatternsFieldNumber = 9;
    public const int BandwidthLimitKbpsFieldNumber = 10;
    public const int MaxDeletePercentFieldNumber = 11;
    public const int SourceShrinkThresholdPercentFieldNumber = 12;
    public const int KeepDeletedFilesFieldNumber = 13;
    public const int RetentionModeFieldNumber = 14;
    public const int RetentionValueFieldNumber = 15;
    public const int MissedRunPolicyFieldNumber = 16;
    public const int RetentionDailyFieldNumber = 17;
    public const int RetentionWeeklyFieldNumber = 18;
    public const int RetentionMonthlyFieldNumber = 19;
    public const int RetentionYearlyFieldNumber = 20;

    /// <summary>
    /// Tag 74 is field 9 (9&lt;&lt;3 = 72) plus wire type 2 for a length-delimited string; the
    /// codec writes this tag before every element of the list.
    /// </summary>
    private static readonly FieldCodec<string> _repeated_exclusionPatterns_codec = FieldCodec.ForString(74);

    /// <summary>
    /// Holds fields whose tags this class does not recognise, so they survive a parse-and-write
    /// round trip; it stays null until one is read or merged.
    /// </summary>
    private UnknownFieldSet _unknownFields;

    public SaveJobRequest()
    {
    }

    /// <summary>
    /// Makes a deep copy: the exclusion list and unknown fields are cloned so later edits on either
    /// message don't show in the other, while strings can be shared because they are immutable.
    /// </summary>
    public SaveJobRequest(SaveJobRequest other) : this()
    {
        id_ = other.id_;
        connectionId_ = other.connectionId_;
        name_ = other.name_;
        Enabled = other.Enabled;
        sourcePath_ = other.sourcePath_;
        remotePath_ = other.remotePath_;
        Mode = other.Mode;
        cronExpression_ = other.cronExpression_;
        exclusionPatterns_ = other.exclusionPatterns_.Clone();
        BandwidthLimitKbps = other.BandwidthLimitKbps;
        MaxDeletePercent = other.MaxDeletePercent;
        SourceShrinkThresholdPercent = other.SourceShrinkThresholdPercent;
        KeepDeletedFiles = other.KeepDeletedFiles;
        RetentionMode = other.RetentionMode;
        RetentionValue = other.RetentionValue;
        this.MissedRunPolicy = other.MissedRunPolicy;
        RetentionDaily = other.RetentionDaily;
        RetentionWeekly = other.RetentionWeekly;
        RetentionMonthly = other.RetentionMonthly;
        RetentionYearly = other.RetentionYearly;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Returns an independent copy through the copy constructor.
    /// </summary>
    public SaveJobRequest Clone()
    {
        return new SaveJobRequest(this);
    }

    private string id_ = "";
    /// <summary>
    /// Every string property rejects null through CheckNotNull, which throws, so these strings are
    /// never null and the size, write and hash code can test Length without a null check.
    /// </summary>
    public string Id
    {
        get { return id_; }
        set { id_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }
    }

    private string connectionId_ = "";
    public string ConnectionId
    {
        get { return connectionId_; }
        set { connectionId_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }
    }

    private string name_ = "";
    public string Name
    {
        get { return name_; }
        set { name_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }
    }

    public bool Enabled { get; set; }

    private string sourcePath_ = "";
    public string SourcePath
    {
        get { return sourcePath_; }
        set { sourcePath_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }
    }

    private string remotePath_ = "";
    public string RemotePath
    {
        get { return remotePath_; }
        set { remotePath_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }
    }

    public JobMode Mode { get; set; }

    private string cronExpression_ = "";
    public string CronExpression
    {
        get { return cronExpression_; }
        set { cronExpression_ = ProtoPreconditions.CheckNotNull(value, nameof(value)); }
    }

    /// <summary>
    /// The field is readonly and exposed without a setter, so callers edit the list in place; it is
    /// never replaced, which is why merging appends to it.
    /// </summary>
    private readonly RepeatedField<string> exclusionPatterns_ = new RepeatedField<string>();
    public RepeatedField<string> ExclusionPatterns => exclusionPatterns_;

    public int BandwidthLimitKbps { get; set; }
    public int MaxDeletePercent { get; set; }
    public int SourceShrinkThresholdPercent { get; set; }
    /// <summary>
    /// Enums and numbers below are stored as plain auto-properties; zero is their default and
    /// counts as "not set" for writing and merging.
    /// </summary>
    public bool KeepDeletedFiles { get; set; }

    public ArchiveRetentionMode RetentionMode { get; set; }
    public int RetentionValue { get; set; }
    public MissedRunPolicy MissedRunPolicy { get; set; }

    public int RetentionDaily { get; set; }
    public int RetentionWeekly { get; set; }
    public int RetentionMonthly { get; set; }
    public int RetentionYearly { get; set; }

    public override bool Equals(object other)
    {
        // Any object that is not a SaveJobRequest becomes null through the as-cast and therefore
        // compares unequal.
        return Equals(other as SaveJobRequest);
    }

    /// <summary>
    /// Compares every field by value, the exclusion lists element by element in order, and then the
    /// unknown fields; the static object.Equals used last treats two null unknown sets as equal.
    /// </summary>
    public bool Equals(SaveJobRequest other)
    {
        if (ReferenceEquals(other, null)) return false;
        if (ReferenceEquals(other, this)) return true;
        if (Id != other.Id) return false;
        if (ConnectionId != other.ConnectionId) return false;
        if (Name != other.Name) return false;
        if (Enabled != other.Enabled) return false;
        if (SourcePath != other.SourcePath) return false;
        if (RemotePath != other.RemotePath) return false;
        if (Mode != other.Mode) return false;
        if (CronExpression != other.CronExpression) return false;
        if (!exclusionPatterns_.Equals(other.exclusionPatterns_)) return false;
        if (BandwidthLimitKbps != other.BandwidthLimitKbps) return false;
        if (MaxDeletePercent != other.MaxDeletePercent) return false;
        if (SourceShrinkThresholdPercent != other.SourceShrinkThresholdPercent) return false;
        if (KeepDeletedFiles != other.KeepDeletedFiles) return false;
        if (RetentionMode != other.RetentionMode) return false;
        if (RetentionValue != other.RetentionValue) return false;
        if (this.MissedRunPolicy != other.MissedRunPolicy) return false;
        if (RetentionDaily != other.RetentionDaily) return false;
        if (RetentionWeekly != other.RetentionWeekly) return false;
        if (RetentionMonthly != other.RetentionMonthly) return false;
        if (RetentionYearly != other.RetentionYearly) return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Starts at 1 and XORs in only fields that differ from their default, so a message with every
    /// field at default hashes to 1 plus its list and unknown-field contributions; equal messages
    /// always produce equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 1;
        if (Id.Length != 0) hash ^= Id.GetHashCode();
        if (ConnectionId.Length != 0) hash ^= ConnectionId.GetHashCode();
        if (Name.Length != 0) hash ^= Name.GetHashCode();
        if (Enabled) hash ^= Enabled.GetHashCode();
        if (SourcePath.Length != 0) hash ^= SourcePath.GetHashCode();
        if (RemotePath.Length != 0) hash ^= RemotePath.GetHashCode();
        if (Mode != 0) hash ^= Mode.GetHashCode();
        if (CronExpression.Length != 0) hash ^= CronExpression.GetHashCode();
        // The list is always mixed in, even when empty, since RepeatedField computes its own hash
        // from its elements.
        hash ^= exclusionPatterns_.GetHashCode();
        if (BandwidthLimitKbps != 0) hash ^= BandwidthLimitKbps.GetHashCode();
        if (MaxDeletePercent != 0) hash ^= MaxDeletePercent.GetHashCode();
        if (SourceShrinkThresholdPercent != 0) hash ^= SourceShrinkThresholdPercent.GetHashCode();
        if (KeepDeletedFiles) hash ^= KeepDeletedFiles.GetHashCode();
        if (RetentionMode != 0) hash ^= RetentionMode.GetHashCode();
        if (RetentionValue != 0) hash ^= RetentionValue.GetHashCode();
        if (this.MissedRunPolicy != 0) hash ^= this.MissedRunPolicy.GetHashCode();
        if (RetentionDaily != 0) hash ^= RetentionDaily.GetHashCode();
        if (RetentionWeekly != 0) hash ^= RetentionWeekly.GetHashCode();
        if (RetentionMonthly != 0) hash ^= RetentionMonthly.GetHashCode();
        if (RetentionYearly != 0) hash ^= RetentionYearly.GetHashCode();
        if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    /// <summary>
    /// Renders the message as diagnostic JSON; the DebuggerDisplay attribute on the class shows
    /// this text in the debugger.
    /// </summary>
    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes fields in ascending field-number order, each tag followed by its value, and skips any
    /// field at its default so absent and default look the same on the wire.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Id.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Id);
        }
        if (ConnectionId.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(ConnectionId);
        }
        if (Name.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(Name);
        }
        if (Enabled)
        {
            output.WriteRawTag(32);
            output.WriteBool(Enabled);
        }
        if (SourcePath.Length != 0)
        {
            output.WriteRawTag(42);
            output.WriteString(SourcePath);
        }
        if (RemotePath.Length != 0)
        {
            output.WriteRawTag(50);
            output.WriteString(RemotePath);
        }
        if (Mode != 0)
        {
            output.WriteRawTag(56);
            output.WriteEnum((int)Mode);
        }
        if (CronExpression.Length != 0)
        {
            output.WriteRawTag(66);
            output.WriteString(CronExpression);
        }
        // Writes one tag-74 record per pattern and nothing at all for an empty list.
        exclusionPatterns_.WriteTo(ref output, _repeated_exclusionPatterns_codec);
        if (BandwidthLimitKbps != 0)
        {
            output.WriteRawTag(80);
            output.WriteInt32(BandwidthLimitKbps);
        }
        if (MaxDeletePercent != 0)
        {
            output.WriteRawTag(88);
            output.WriteInt32(MaxDeletePercent);
        }
        if (SourceShrinkThresholdPercent != 0)
        {
            output.WriteRawTag(96);
            output.WriteInt32(SourceShrinkThresholdPercent);
        }
        if (KeepDeletedFiles)
        {
            output.WriteRawTag(104);
            output.WriteBool(KeepDeletedFiles);
        }
        if (RetentionMode != 0)
        {
            output.WriteRawTag(112);
            output.WriteEnum((int)RetentionMode);
        }
        if (RetentionValue != 0)
        {
            output.WriteRawTag(120);
            output.WriteInt32(RetentionValue);
        }
        // Field 16 and above need a two-byte varint tag: 16<<3 = 128 does not fit in seven bits,
        // so it is encoded as 128 followed by 1.
        if (this.MissedRunPolicy != 0)
        {
            output.WriteRawTag(128, 1);
            output.WriteEnum((int)this.MissedRunPolicy);
        }
        if (RetentionDaily != 0)
        {
            output.WriteRawTag(136, 1);
            output.WriteInt32(RetentionDaily);
        }
        if (RetentionWeekly != 0)
        {
            output.WriteRawTag(144, 1);
            output.WriteInt32(RetentionWeekly);
        }
        if (RetentionMonthly != 0)
        {
            output.WriteRawTag(152, 1);
            output.WriteInt32(RetentionMonthly);
        }
        if (RetentionYearly != 0)
        {
            output.WriteRawTag(160, 1);
            output.WriteInt32(RetentionYearly);
        }
        // Re-emits any unrecognised fields after the known ones, keeping data written by other
        // schemas.
        if (_unknownFields != null)
        {
            _unknownFields.WriteTo(ref output);
        }
    }

    /// <summary>
    /// Adds one tag byte plus the encoded value for each non-default field; ComputeStringSize
    /// includes the length prefix, so an Id of "abc" costs 1 + 1 + 3 = 5 bytes.
    /// </summary>
    public int CalculateSize()
    {
        int size = 0;
        if (Id.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Id);
        if (ConnectionId.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ConnectionId);
        if (Name.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Name);
        // A bool is one tag byte plus one value byte; it is only counted when true, matching the
        // write.
        if (Enabled) size += 1 + 1;
        if (SourcePath.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(SourcePath);
        if (RemotePath.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(RemotePath);
        if (Mode != 0) size += 1 + CodedOutputStream.ComputeEnumSize((int)Mode);
        if (CronExpression.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(CronExpression);
        size += exclusionPatterns_.CalculateSize(_repeated_exclusionPatterns_codec);
        // ComputeInt32Size returns the varint length, so a limit of 100 costs 1 + 1 bytes, while a
        // negative value takes ten value bytes.
        if (BandwidthLimitKbps != 0) size += 1 + CodedOutputStream.ComputeInt32Size(BandwidthLimitKbps);
        if (MaxDeletePercent != 0) size += 1 + CodedOutputStream.ComputeInt32Size(MaxDeletePercent);
        if (SourceShrinkThresholdPercent != 0) size += 1 + CodedOutputStream.ComputeInt32Size(SourceShrinkThresholdPercent);
        if (KeepDeletedFiles) size += 1 + 1;
        if (RetentionMode != 0) size += 1 + CodedOutputStream.ComputeEnumSize((int)RetentionMode);
        if (RetentionValue != 0) size += 1 + CodedOutputStream.ComputeInt32Size(RetentionValue);
        // These fields use 2 instead of 1 for their tag because of the two-byte tags written for
        // field numbers 16 to 20.
        if (this.MissedRunPolicy != 0) size += 2 + CodedOutputStream.ComputeEnumSize((int)this.MissedRunPolicy);
        if (RetentionDaily != 0) size += 2 + CodedOutputStream.ComputeInt32Size(RetentionDaily);
        if (RetentionWeekly != 0) size += 2 + CodedOutputStream.ComputeInt32Size(RetentionWeekly);
        if (RetentionMonthly != 0) size += 2 + CodedOutputStream.ComputeInt32Size(RetentionMonthly);
        if (RetentionYearly != 0) size += 2 + CodedOutputStream.ComputeInt32Size(RetentionYearly);
        if (_unknownFields != null) size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// Overlays another message onto this one: a null argument changes nothing, each non-default
    /// scalar overwrites this value, and default values in the other message can't clear a value
    /// already set here.
    /// </summary>
    public void MergeFrom(SaveJobRequest other)
    {
        if (other == null) return;
        if (other.Id.Length != 0) Id = other.Id;
        if (other.ConnectionId.Length != 0) ConnectionId = other.ConnectionId;
        if (other.Name.Length != 0) Name = other.Name;
        if (other.Enabled) Enabled = other.Enabled;
        if (other.SourcePath.Length != 0) SourcePath = other.SourcePath;
        if (other.RemotePath.Length != 0) RemotePath = other.RemotePath;
        if (other.Mode != 0) Mode = other.Mode;
        if (other.CronExpression.Length != 0) CronExpression = other.CronExpression;
        // Patterns are appended rather than replaced, so merging the same message twice duplicates
        // its entries.
        exclusionPatterns_.Add(other.exclusionPatterns_);
        if (other.BandwidthLimitKbps != 0) BandwidthLimitKbps = other.BandwidthLimitKbps;
        if (other.MaxDeletePercent != 0) MaxDeletePercent = other.MaxDeletePercent;
        if (other.SourceShrinkThresholdPercent != 0) SourceShrinkThresholdPercent = other.SourceShrinkThresholdPercent;
        if (other.KeepDeletedFiles) KeepDeletedFiles = other.KeepDeletedFiles;
        if (other.RetentionMode != 0) RetentionMode = other.RetentionMode;
        if (other.RetentionValue != 0) RetentionValue = other.RetentionValue;
        if (other.MissedRunPolicy != 0) this.MissedRunPolicy = other.MissedRunPolicy;
        if (other.RetentionDaily != 0) RetentionDaily = other.RetentionDaily;
        if (other.RetentionWeekly != 0) RetentionWeekly = other.RetentionWeekly;
        if (other.RetentionMonthly != 0) RetentionMonthly = other.RetentionMonthly;
        if (other.RetentionYearly != 0) RetentionYearly = other.RetentionYearly;
        // Unknown fields from both messages are combined rather than replaced.
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads tags until ReadTag returns 0 at the end of input; a field that appears more than once
    /// keeps its last value, while exclusion patterns accumulate.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // Wire type 4 marks the end of a group, so parsing stops here and leaves the enclosing
            // reader to handle that tag.
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                case 10:
                    Id = input.ReadString();
                    break;
                case 18:
                    ConnectionId = input.ReadString();
                    break;
                case 26:
                    Name = input.ReadString();
                    break;
                case 32:
                    Enabled = input.ReadBool();
                    break;
                case 42:
                    SourcePath = input.ReadString();
                    break;
                case 50:
                    RemotePath = input.ReadString();
                    break;
                case 56:
                    // The raw integer is cast straight to the enum, so a number outside the
                    // declared members is kept as is instead of being rejected.
                    Mode = (JobMode)input.ReadEnum();
                    break;
                case 66:
                    CronExpression = input.ReadString();
                    break;
                case 74:
                    // Each tag-74 record adds one string, so patterns read from several records
                    // end up in the order they appear.
                    exclusionPatterns_.AddEntriesFrom(ref input, _repeated_exclusionPatterns_codec);
                    break;
                case 80:
                    BandwidthLimitKbps = input.ReadInt32();
                    break;
                case 88:
                    MaxDeletePercent = input.ReadInt32();
                    break;
                case 96:
                    SourceShrinkThresholdPercent = input.ReadInt32();
                    break;
                case 104:
                    KeepDeletedFiles = input.ReadBool();
                    break;
                case 112:
                    RetentionMode = (ArchiveRetentionMode)input.ReadEnum();
                    break;
                case 120:
                    RetentionValue = input.ReadInt32();
                    break;
                // Tag 128 is the decoded value of the two-byte tag written for field 16; the same
                // applies to 136 through 160 for fields 17 to 20.
                case 128:
                    this.MissedRunPolicy = (MissedRunPolicy)input.ReadEnum();
                    break;
                case 136:
                    RetentionDaily = input.ReadInt32();
                    break;
                case 144:
                    RetentionWeekly = input.ReadInt32();
                    break;
                case 152:
                    RetentionMonthly = input.ReadInt32();
                    break;
                case 160:
                    RetentionYearly = input.ReadInt32();
                    break;
                default:
                    // Unrecognised tags, including a known field number sent with an unexpected
                    // wire type, are stored rather than dropped so that InternalWriteTo can emit
                    // them again.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
