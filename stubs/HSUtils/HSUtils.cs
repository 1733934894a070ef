// Stand-in for the author's HSUtils utility assembly, which no package registry serves:
// only the members that the SmartCardInfo library calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace HSUtils
{
    /// <summary>
    /// Text of an enumeration member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            StringValue = value;
        }

        public string StringValue { get; }
    }

    /// <summary>
    /// Return codes; names that mean one thing share one value.
    /// </summary>
    public enum CommonReturnCode
    {
        SUCCESS = 0,
        OK = SUCCESS,
        FAIL,
        NG = FAIL,
        INVALID_ARG,
        ARG_INVALID = INVALID_ARG,
        ARGUMENTINVALID = INVALID_ARG,
        NOT_FOUND,
        NOTFOUND = NOT_FOUND,
        GENERAL_EXCEPTION,
        EXCEPTION = GENERAL_EXCEPTION,
        INVALIDDATA,
        INVALID_DLL_ASSOCIATION,
        NOT_INITIALIZED
    }

    public class CommonException : Exception
    {
        public CommonReturnCode returnCode;

        public CommonException(string message) : this(message, CommonReturnCode.FAIL)
        {
        }

        public CommonException(string message, CommonReturnCode code) : base(message)
        {
            returnCode = code;
        }
    }

    public static class ConversionUtilities
    {
        /// <summary>
        /// The bytes of a string of hex digit pairs, or null where it can't make them.
        /// </summary>
        public static byte[] HexStringToByteArray(string hexString)
        {
            if (string.IsNullOrEmpty(hexString) || (hexString.Length % 2 != 0))
            {
                return null;
            }

            try
            {
                return Convert.FromHexString(hexString);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    public static class Utilities
    {
        /// <summary>
        /// The StringValue texts of the flags set in a value, joined with ", ".
        /// </summary>
        public static string enumerationToString(Enum value)
        {
            List<string> texts = new List<string>();

            foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                Enum flag = (Enum)field.GetValue(null);

                if ((Convert.ToInt64(flag) != 0) && value.HasFlag(flag))
                {
                    texts.Add(field.GetCustomAttribute<StringValueAttribute>()?.StringValue ?? field.Name);
                }
            }

            return string.Join(", ", texts);
        }
    }
}
