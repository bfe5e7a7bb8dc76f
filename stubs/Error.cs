// Stand-in for VeriStand's assembly NationalInstruments.VeriStand: the error types that the compiler
// returns and throws. Written from what src/ calls; not VeriStand's code.
using System;

namespace NationalInstruments.VeriStand
{
    public enum ErrorCode
    {
        NoError,
        InternalError,
        SentinelError,
        targetCompiledInfoNotFound,
        wirebufIndexInvalid,
        CompilerUnMappedAlias,
        CompilerAliasNodeMustBeWritable,
        AliasAndChannelSizeMismatch,
        ChannelAlreadyAliasedError,
        ChannelsDoNotHaveSameLength,
        ArrayLengthDoNotMatch,
        InvalidDataSourceNodeValue,
        DataSourceValueNotLinkedToAChannel,
        InvalidWorkspaceVarAssignment,
        InValidWorkspaceVarRef,
        DynamicDataNotSupportedInTarget,
        TooManyAliasesInSystem,
        ChannelOrSectionNotFound,
        BadDataSourceReference,
        DeviceExecutionModeNotSupported,
        NodeNotFondInCache,
        ChannelDataReferenceFailure,
    }

    public class VeriStandException : Exception
    {
        public VeriStandException(ErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public ErrorCode Code { get; }
    }

    public class Error
    {
        public static readonly Error NoError = new Error(ErrorCode.NoError);

        public Error(ErrorCode code)
            : this(code, string.Empty)
        {
        }

        public Error(ErrorCode code, string message)
        {
            Code = code;
            Message = message;
        }

        public Error(VeriStandException exception)
            : this(exception.Code, exception.Message)
        {
        }

        public ErrorCode Code { get; }

        public string Message { get; }

        public bool IsError
        {
            get { return Code != ErrorCode.NoError; }
        }
    }
}
