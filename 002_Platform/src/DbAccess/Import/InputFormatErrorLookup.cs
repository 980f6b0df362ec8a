/*
 * Turns each input-format error value into the message shown to the user, with every error message
 * saying the file will not be imported.
 */
using System;

namespace Risk.Platform.DbAccess.Import
{
    public static class InputFormatErrorLookup
    {
        /// <summary>
        /// An extension method, so callers can write value.ToDisplayString().
        /// </summary>
        public static string ToDisplayString(this EnumInputFormatErrors inputFormat)
        {
            switch (inputFormat)
            {
                // Ok yields a label for the file type rather than an error message.
                case EnumInputFormatErrors.Ok:
                    return "CSV file";
                case EnumInputFormatErrors.Inaccessible:
                    return "Couldn't access or open the file. The file will not be imported.";
                case EnumInputFormatErrors.Unreadable:
                    return "Couldn't read the file or unrecognisable format. The file will not be imported.";
                case EnumInputFormatErrors.ResolutionColumnError:
                    return "Too many or too few resolution columns. The file will not be imported.";
                case EnumInputFormatErrors.RequiredColumnMissing:
                    return "A required column was missing from the file. The file will not be imported.";
                case EnumInputFormatErrors.DuplicateColumn:
                    return "The file contains a duplicate column. The file will not be imported.";
                // Any value without a case here throws, so a new enum member needs its own case
                // added here.
                default:
                    throw new ArgumentOutOfRangeException("inputFormat");
            }
        }
    }
}
