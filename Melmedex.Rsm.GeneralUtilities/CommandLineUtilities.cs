using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;

namespace Melmedex.Rsm.GeneralUtilities
{
    /// <summary>
    /// Helper class to verify commandline arguments
    /// </summary>
    public static class CommandLineUtilities
    {
        /// <summary>
        /// Reads through the input arguments and parses each one into the designated argument in the provided collection.
        /// </summary>
        /// <param name="inputArgs">Input arguments collection.</param>
        /// <param name="commonFlags">Common command line arguments to process (can be null if commonFlags aren't desired). A common argument may be marked as required, meaning the check will fail if it hasn't been set. </param>
        /// <param name="printUsage">Console based delegate similar to PrintCommandUsage to print out usage for this argument list.  Will be called if any input args don't match expected format.</param>
        /// <param name="additionalLineFlags">Specific arguments to command line. Only one of the specified sets may be checked. An args member is considered correct in the entire args set check if all required args match. A set may be empty (but not null) if all valid sets are optional using options shorthand.</param>
        /// <returns>Boolean whether args were parsed successfully.</returns>
        /// <remarks>
        /// Common arguments may have FlagParsingFunctions attached to them that allow a string to be converted into a given arbitrary type, which will be left object-boxed in FlagParsedValue.
        /// This is only supported for parsing arguments; generating help screens and the like will have to be custom.
        /// A parameter may have a sort position attacted to it, such that it arguments will be compared to it by sort position but not considered a full match if they are short.
        /// Arguments can be delimited if the delimiter is set in a commandline flag; all command line flags afterwards will be for the output from mixing calculation, whose arguments will be colleceted into List<string> OutputToStdIn.
        /// 
        /// Regex for finding our option shorthand if you need to remove: (?<=Flag \[Options\]) (?<!=) .+
        /// </remarks>
        public static bool CheckArgs(string[] inputArgs, List<CommandLineFlag> commonFlags, Action printUsage, params List<CommandLineFlag>[] additionalLineFlags)
        {
            List<CommandLineFlag> allFlags = new List<CommandLineFlag>();
            if(commonFlags != null)
            {
                allFlags.AddRange(commonFlags);
            }
            foreach(List<CommandLineFlag> flags in additionalLineFlags)
            {
                allFlags.AddRange(flags);
            }

            // This must run before parsing, because it fills in ShortFlag values that MatchesFlag
            // may compare against and rejects conflicting delimiters.
            string delimiter = SetCommandLineFlagSettingsForEntireList(allFlags);

            int delimiterCounter = 0;
            bool hasReadDelimiterYet = false;

            bool hasFixedStart = allFlags.Any(x => x.Position == PositionRequirement.Start);
            int maxStart = 0;
            if(hasFixedStart)
                maxStart = allFlags.Where(x => x.Position == PositionRequirement.Start).Max(x => x.PositionValue.Value);

            bool hasFixedEnd = allFlags.Any(x => x.Position == PositionRequirement.End);
            int minEnd = 0;
            if(hasFixedEnd)
                minEnd = allFlags.Where(x => x.Position == PositionRequirement.End).Min(x => x.PositionValue.Value);

            // Only the first argument is checked for help; a help string elsewhere falls through
            // to flag matching.
            if(CheckForHelpArgument(inputArgs, 0, printUsage))
            {
                return false;
            }

            try
            {
                //now parse the input args
                for(int i = 0; i < inputArgs.Length; i++)
                {
                    //see if we're past delimiter yet
                    if(!string.IsNullOrWhiteSpace(delimiter) && inputArgs[i].Equals(delimiter, StringComparison.OrdinalIgnoreCase))
                    {
                        // Any later occurrence of the delimiter also advances the counter and is
                        // skipped rather than parsed as a value.
                        hasReadDelimiterYet = true;
                        delimiterCounter++;
                        continue;
                    }

                    //see if we've already parsed the delimiter, in which case this is a simple case
                    if(hasReadDelimiterYet)
                    {
                        // Flags after the delimiter are matched by PositionValue against
                        // delimiterCounter, which the delimiter itself raised to 1, so the first
                        // value after it needs PositionValue 1.
                        CommandLineFlag flag = allFlags.FirstOrDefault(x => x.Position == PositionRequirement.AfterDelimiter && x.PositionValue.GetValueOrDefault() == delimiterCounter && x.PositionValue.HasValue);

                        if(flag == null)
                        {
                            throw new ArgumentException("Too many arguments after the delimiter.");
                        }
                        else
                        {
                            TryParseTypesIntoFlagParsedValueOrThrow(flag, flag.ValueName, inputArgs[i], flag.ListSeparator);

                            // A params flag keeps the counter unchanged so every remaining
                            // argument accumulates into that same flag.
                            if(!flag.IsParams)
                                delimiterCounter++;

                            flag.Set = true;
                        }
                    }
                    //check if it matches our fixed start requirement (if we have one)    
                    else if(hasFixedStart && i <= maxStart)
                    {
                        // Arguments at index 0..maxStart are bound to Start flags by exact
                        // PositionValue; First throws if an index in that range has no Start flag,
                        // and the resulting exception is reported with a stack trace rather than
                        // as a usage error.
                        CommandLineFlag flag = allFlags.First(x => x.Position == PositionRequirement.Start && x.PositionValue.GetValueOrDefault() == i && x.PositionValue.HasValue);
                        TryParseTypesIntoFlagParsedValueOrThrow(flag, flag.ValueName, inputArgs[i], flag.ListSeparator);
                        flag.Set = true;
                    }
                    //otherwise, check if it matches our fixed end requirement (if we have one)    
                    else if(hasFixedEnd && minEnd <= i - inputArgs.Length + 1)
                    {
                        // First throws when no End flag has the computed offset, for example if
                        // End values skip a number.
                        CommandLineFlag flag = allFlags.First(x => x.Position == PositionRequirement.End && x.PositionValue.GetValueOrDefault() == i - inputArgs.Length + 1 && x.PositionValue.HasValue);
                        TryParseTypesIntoFlagParsedValueOrThrow(flag, flag.ValueName, inputArgs[i], flag.ListSeparator);
                        flag.Set = true;
                    }
                    //else, it's another command-line flag
                    else
                    {
                        bool hasSetAFlag = false;

                        // Every matching None flag is set, not just the first, so one argument
                        // could set several flags; only the first one with a value advances i.
                        foreach(CommandLineFlag flag in allFlags.Where(x => x.Position == PositionRequirement.None))
                        {
                            if(flag.MatchesFlag(inputArgs[i]))
                            {
                                hasSetAFlag = true;
                                flag.Set = true;

                                if(flag.HasValue)
                                {
                                    if(inputArgs.Length > i + 1)
                                    {
                                        string flagToParse = inputArgs[i];
                                        // Pre-increment consumes the following argument as the
                                        // value so the loop skips it.
                                        string valueToParse = inputArgs[++i];

                                        TryParseTypesIntoFlagParsedValueOrThrow(flag, flagToParse, valueToParse, flag.ListSeparator);
                                    }
                                    else
                                    {
                                        throw new ArgumentException($"Argument {inputArgs[i]} expects a value, but was not present.");
                                    }
                                }
                            }
                        }

                        if(!hasSetAFlag)
                        {
                            throw new ArgumentException($"Unknown flag found: {inputArgs[i]}");
                        }
                    }
                }

                // Common flags must all be satisfied regardless of which alternative set is used.
                foreach(CommandLineFlag flag in commonFlags ?? new List<CommandLineFlag>())
                {
                    if(flag.Required && !flag.Set)
                    {
                        throw new ArgumentException($"A required argument was not defined: {(string.IsNullOrWhiteSpace(flag.Flag) ? flag.ValueName : flag.Flag)}");
                    }
                }

                //check to make sure that at least one of the required lists was satisfied
                List<bool> requiredArgumentsSetPerList = new List<bool>();
                string errorString = string.Empty;

                // Each alternative set adds true if all its required flags are set (and the loop
                // stops there) or false plus its missing names, joined by "-OR-".
                foreach(List<CommandLineFlag> flagList in additionalLineFlags)
                {
                    bool hasUnsetRequiredArgument = false;

                    foreach(CommandLineFlag flag in flagList)
                    {
                        if(flag.Required && !flag.Set)
                        {
                            if(!hasUnsetRequiredArgument)
                            {
                                requiredArgumentsSetPerList.Add(false);
                                hasUnsetRequiredArgument = true;
                            }
                            errorString += $"\nA required argument was not defined: {(string.IsNullOrWhiteSpace(flag.Flag) ? flag.ValueName : flag.Flag)}";
                        }
                    }

                    if(!hasUnsetRequiredArgument)
                    {
                        requiredArgumentsSetPerList.Add(true);
                        break;
                    }
                    else
                    {
                        errorString += "\n-OR-";
                    }
                }

                // Removes the trailing "\n-OR-" (5 characters) left after the last failing set.
                if(errorString.EndsWith("-OR-", StringComparison.OrdinalIgnoreCase))
                    errorString = errorString.Remove(errorString.Length - 5);

                // With no alternative sets the list is empty and All would be vacuously true, so
                // the check is skipped.
                if(additionalLineFlags.Length > 0)
                {
                    // Fails only if every alternative set had at least one missing required flag.
                    if(requiredArgumentsSetPerList.All(x => !x))
                    {
                        throw new ArgumentException(errorString);
                    }
                }

                //set the default values for any unset flags
                foreach(CommandLineFlag flag in allFlags)
                {
                    // Defaults are applied after the required checks so a default never counts as
                    // the flag being set.
                    if(flag.HasValue && !flag.Set)
                    {
                        flag.ParsedValue = flag.DefaultValue;
                    }
                }
            }
            catch(ArgumentException e)
            {
                Console.WriteLine();
                Console.Error.WriteLine(e.Message);
                Console.WriteLine();
                printUsage();
                return false;
            }
            catch(Exception e)
            {
                Console.WriteLine();
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(e.StackTrace);
                Console.WriteLine();
                printUsage();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes all command line flags and ensures they are set to valid settings.
        /// </summary>
        /// <param name="allFlags"></param>
        /// <returns></returns>
        private static string SetCommandLineFlagSettingsForEntireList(List<CommandLineFlag> allFlags)
        {
            string delimiter = null;

            foreach(CommandLineFlag flag in allFlags)
            {
                // Positional flags only contribute their delimiter; all must share the same one,
                // compared case-sensitively.
                if(flag.Position != PositionRequirement.None)
                {
                    if(!string.IsNullOrWhiteSpace(flag.Delimiter))
                    {
                        if(delimiter == null)
                        {
                            delimiter = flag.Delimiter;
                        }

                        if(delimiter != null && !delimiter.Equals(flag.Delimiter))
                        {
                            throw new InvalidExpressionException("Multiple Delimiters are not allowed.");
                        }
                    }
                }
                else if(!string.IsNullOrWhiteSpace(flag.Flag))
                {
                    if(string.IsNullOrWhiteSpace(flag.ShortFlag))
                    {
                        // A flag of two characters or fewer never enters the loop and gets an
                        // empty ShortFlag.
                        string shortestFlag = string.Empty;
                        //loop through the flag string, getting shorter and shorter substrings until only one command flag in the model matches it. That's our shorthand flag
                        for(int i = 2; i < flag.Flag.Length; i++)
                        {
                            shortestFlag = flag.Flag.Substring(0, i);

                            if(allFlags.Where(x => !string.IsNullOrWhiteSpace(x.Flag)).Sum(x => x.Flag.StartsWith(shortestFlag, StringComparison.OrdinalIgnoreCase) ? 1 : 0) == 1)
                            {
                                break;
                            }
                        }

                        flag.ShortFlag = shortestFlag;
                    }
                }
            }

            return delimiter;
        }

        private static void TryParseTypesIntoFlagParsedValueOrThrow(CommandLineFlag flag, string indentifier, string valueToParse, char? listDelimiter)
        {
            Type flagType = flag.InternalType;
            List<object> objToSet = new List<object>();

            try
            {
                List<string> strs = new List<string> { valueToParse };
                // Non-params flags may be parsed only once; a second occurrence fails because
                // ParsedValue is no longer null.
                if(!flag.IsParams)
                {
                    if(flag.ParsedValue != null)
                    {
                        throw new ArgumentException("Flag is attempting to be parsed twice. Previous: " + flag.ParsedValue + ", Current: " + valueToParse);
                    }
                    // Only non-params list flags split a single argument on the separator, e.g.
                    // "1,2,3" into three items.
                    if(flag.IsList && listDelimiter != null)
                    {
                        strs = valueToParse.Split(listDelimiter.Value).ToList();
                    }
                }
                foreach(string str in strs)
                {
                    object val = null;

                    // A custom parsing function takes precedence over all built-in type
                    // conversions.
                    if(flag.ParsingFunction != null)
                    {
                        if(!flag.ParsingFunction(str, out val))
                        {
                            throw new InvalidOperationException("An exception occurred when parsing the command line argument " + indentifier + " " + valueToParse);
                        }
                    }
                    else if(typeof(String) == flagType)
                    {
                        val = str;
                    }
                    else if(typeof(Int32) == flagType)
                    {
                        if(!Int32.TryParse(str, out int intBuf))
                        {
                            throw new ArgumentException("Couldn't parse " + indentifier + " as integer");
                        }
                        val = intBuf;
                    }
                    else if(typeof(bool) == flagType)
                    {
                        if(!bool.TryParse(str, out bool boolBuf))
                        {
                            throw new ArgumentException("Couldn't parse " + indentifier + " as boolean");
                        }
                        val = boolBuf;
                    }
                    else if(typeof(Enum) == flagType.BaseType)
                    {
                        EnumConverter e = new EnumConverter(flagType);
                        val = e.ConvertFromString(str);
                    }
                    else
                    {
                        // Other types go through Convert.ChangeType with invariant culture so
                        // decimal points parse the same on every locale.
                        val = Convert.ChangeType(str, flagType, CultureInfo.InvariantCulture);
                    }

                    objToSet.Add(val);
                }

                //if it's a param keyword, add to the current
                if(flag.IsParams && flag.ParsedValue != null)
                {
                    List<object> paramObjListCast = flag.ParsedValue as List<object>; //or it'll be unboxed as a List<Object> type
                    if (paramObjListCast == null)
                        throw new InvalidCastException("Couldn't cast previous param values as List<object>.");

                    paramObjListCast.AddRange(objToSet);
                }
                //otherwise just set it (or the first one if it's a list)
                else
                {
                    // A list flag stores the whole List<object>; a scalar flag stores only the
                    // first parsed element.
                    flag.ParsedValue = flag.IsList ? objToSet : objToSet[0];
                }

            }
            catch(Exception e)
            {
                // Every failure, including from custom parsers, becomes an ArgumentException so
                // CheckArgs prints usage instead of a stack trace.
                throw new ArgumentException("An exception occurred when parsing the command line argument " + indentifier + " " + valueToParse, e);
            }
        }

        /// <summary>
        /// Gets usage string without mixing in tail end
        /// </summary>
        /// <param name="executableName"></param>
        /// <param name="argLists"></param>
        /// <returns></returns>
        public static string GetUsageString(string executableName, bool useOptionsShorthand, params List<CommandLineFlag>[] argLists)
        {
            string usageString = executableName;

            // Flags without a value are listed as switch alternatives next to -help; the trailing
            // " | " is trimmed later.
            var fullUsageOptionsString = "-help | ";
            string delimiter = null;

            //there is separate treatment of pieces after mixing command is specified
            string afterMixingDelimiterString = string.Empty;

            string startArgumentsString = string.Empty;
            string endArgumentsString = string.Empty;
            var defaultValueString = "val";

            int i = 1;
            foreach(List<CommandLineFlag> argSet in argLists)
            {
                foreach(CommandLineFlag flag in argSet)
                {
                    char[] optionalDelimiters = new char[] { };

                    if(flag.Position == PositionRequirement.AfterDelimiter)
                    {
                        if(delimiter == null)
                        {
                            delimiter = flag.Delimiter;
                            afterMixingDelimiterString = afterMixingDelimiterString + " " + delimiter;
                        }
                        afterMixingDelimiterString = afterMixingDelimiterString + " " + flag.ValueName;
                    }
                    else if(flag.Position == PositionRequirement.End)
                    {
                        endArgumentsString = endArgumentsString + " " + flag.ValueName;
                    }
                    else if(flag.Position == PositionRequirement.Start)
                    {
                        startArgumentsString = startArgumentsString + flag.ValueName + " ";
                    }
                    else
                    {
                        if(!flag.HasValue)
                        {
                            fullUsageOptionsString = fullUsageOptionsString + flag.Flag + " | ";
                        }

                        // With the shorthand on, optional flags are left out here and summarized
                        // as "[Options]".
                        if(!useOptionsShorthand || flag.Required)
                        {
                            if(!flag.Required)
                            {
                                optionalDelimiters = new char[] { '[', ']' };
                            }

                            string dummyName = flag.ValueName;
                            if(string.IsNullOrWhiteSpace(flag.ValueName))
                            {
                                // Unnamed values get numbered placeholders val1, val2 shared
                                // across all sets in this call.
                                dummyName = defaultValueString + (i++);
                            }

                            if(optionalDelimiters.Length == 2)
                            {
                                usageString = usageString + " " + optionalDelimiters[0] + (flag.ShortFlag ?? flag.Flag) + " " + dummyName + optionalDelimiters[1];
                            }
                            else
                            {
                                usageString = usageString + " " + (flag.ShortFlag ?? flag.Flag) + " " + dummyName;
                            }
                        }
                    }
                }
            }

            if(useOptionsShorthand)
            {
                if(argLists.Any(x => x.Any(y => !y.Required)))
                {
                    usageString = usageString + " [Options]";
                }
            }

            // This string always contains "-help", so the bracketed switch list is always
            // appended.
            if (!string.IsNullOrWhiteSpace(fullUsageOptionsString))
            {
                fullUsageOptionsString = fullUsageOptionsString.TrimEnd(' ', '|');
                usageString = usageString + " [" + fullUsageOptionsString + "]";
            }

            if (!string.IsNullOrWhiteSpace(afterMixingDelimiterString))
                usageString += afterMixingDelimiterString;

            if (!string.IsNullOrWhiteSpace(endArgumentsString))
                usageString += endArgumentsString;

            // Start arguments are put in front of the executable name in the final string.
            if (!string.IsNullOrWhiteSpace(startArgumentsString))
                usageString = startArgumentsString + usageString;

            return usageString;
        }

        /// <summary>
        /// Prints title bar for DOE File and DOE Log types
        /// </summary>
        /// <param name="fieldHeadersTop"></param>
        /// <param name="fieldWidthsTop"></param>
        /// <param name="fieldHeadersBottom"></param>
        /// <param name="fieldWidthsBottom"></param>
        /// <param name="fieldSeparationDistance"></param>
        public static void PrintDoubleTitleBar(IList<string> fieldHeadersTop, IList<int> fieldWidthsTop, IList<string> fieldHeadersBottom, IList<int> fieldWidthsBottom, int fieldSeparationDistance)
        {
            if(fieldHeadersTop.Count != fieldWidthsTop.Count)
            {
                throw new InvalidOperationException("fieldHeaders and fieldWidths must be the same length.");
            }

            if(fieldHeadersBottom.Count != fieldWidthsBottom.Count)
            {
                throw new InvalidOperationException("fieldHeaders and fieldWidths must be the same length.");
            }

            string headerStringTop = string.Empty;
            string headerStringBottom = string.Empty;
            string separatorString = string.Empty;

            for(int i = 0; i < fieldHeadersTop.Count; i++)
            {
                headerStringTop += PadCentered(fieldHeadersTop[i], fieldWidthsTop[i], fieldSeparationDistance, false, false);
            }

            for(int i = 0; i < fieldHeadersBottom.Count; i++)
            {
                headerStringBottom += PadCentered(fieldHeadersBottom[i], fieldWidthsBottom[i], fieldSeparationDistance, false, false);
                // The separator width matches each padded bottom field: separation plus field
                // width.
                separatorString += new string('=', fieldSeparationDistance + fieldWidthsBottom[i]);
            }

            Console.WriteLine("\n");
            Console.WriteLine(headerStringTop);
            Console.WriteLine(headerStringBottom);
            Console.WriteLine(separatorString);
            Console.WriteLine(string.Empty);
        }

        /// <summary>
        /// Prints a title bar based on a list of header headers and a list of equal-length field widths.
        /// </summary>
        /// <param name="fieldHeaders"></param>
        /// <param name="fieldWidths"></param>
        /// <param name="fieldSeparationDistance"></param>
        public static void PrintTitleBar(IList<string> fieldHeaders, IList<int> fieldWidths, int fieldSeparationDistance)
        {
            if(fieldHeaders.Count != fieldWidths.Count)
            {
                throw new InvalidOperationException("fieldHeaders and fieldWidths must be the same length.");
            }

            string headerString = string.Empty;
            string separatorString = string.Empty;

            for(int i = 0; i < fieldHeaders.Count; i++)
            {
                headerString += PadCentered(fieldHeaders[i], fieldWidths[i], fieldSeparationDistance, false, false);
                separatorString += new string('=', fieldSeparationDistance + fieldWidths[i]);
            }

            Console.WriteLine("\n");
            Console.WriteLine(headerString);
            Console.WriteLine(separatorString);
            Console.WriteLine(string.Empty);
        }

        /// <summary>
        /// Prints usage info like in the R1 LSDyna mashup.
        /// </summary>
        /// <param name="description">Command description to print.</param>
        /// <param name="executableName">Name of the executable, required to make sure optional default argument is present, with a default DefaultValue of [default]</param>
        /// <param name="commonFlags">Unique command flags that don't change between alternate input argument list command lines</param>
        /// <param name="additionalArguments">Alternate input argument list command lines</param>
        public static void PrintUsageGeneric(string description, string executableName, List<CommandLineFlag> commonFlags, params List<CommandLineFlag>[] additionalArguments)
        {
            //make a new collection of all the command line flags
            List<CommandLineFlag> allCommandLineFlags = new List<CommandLineFlag>(commonFlags);

            //set proper shorthands for command flags where needed
            SetCommandLineFlagSettingsForEntireList(allCommandLineFlags);

            //if we have more than one way to execute the command, print them.
            List<string> usageStrings = new List<string>();
            if(additionalArguments.Length > 0)
            {
                foreach(List<CommandLineFlag> argList in additionalArguments)
                {
                    usageStrings.Add(GetUsageString(executableName, true, commonFlags, argList));

                    //add unique flags to overall list
                    foreach(CommandLineFlag flag in argList)
                    {
                        // Reference equality, so the same flag object shared between sets is
                        // listed once.
                        if(!allCommandLineFlags.Any(x => x == flag))
                        {
                            allCommandLineFlags.Add(flag);
                        }
                    }
                }
            }
            else
            {
                usageStrings.Add(GetUsageString(executableName, true, commonFlags));
            }

            // Ending notes are empty for this overload.
            PrintUsageGeneric(description, usageStrings.ToArray(), "", allCommandLineFlags);
        }

        /// <summary>
        /// Prints usage info like in the R1 LSDyna mashup.
        /// </summary>
        /// <param name="commandDescription">Description of the command and how it functions</param>
        /// <param name="commandUsage">Collection of lines describing the command line options</param>
        /// <param name="endingNotes">Group of lines to print at the end of the notes describing the arguments (examples commonly used).</param>
        /// <param name="allFlags">Flags that play into the usage</param>
        public static void PrintUsageGeneric(string commandDescription, string[] commandUsage, string endingNotes, List<CommandLineFlag> allFlags)
        {
            //sort flags
            allFlags.Sort(SortCommandLineFlags);

            //generate list of tuples created from allFlags
            var listOfArgumentTuples = allFlags.Select(x => new Tuple<string, string, string>(
                string.IsNullOrWhiteSpace(x.Flag) ? x.ValueName : (string.IsNullOrWhiteSpace(x.ShortFlag) ? "" : x.ShortFlag + "|") + x.Flag,
                x.ShortDescription + (x.Required || !x.HasValue ? "" : " (Default=" + x.DefaultValueString + ")"),
                x.LongDescription)).ToList();

            PrintUsageGeneric(commandDescription, commandUsage, listOfArgumentTuples, endingNotes);
        }

        /// <summary>
        /// Prints usage given command descriptions, endings, and list of arg tuples where arguments are defined as Tuple(Longest arg block, short description string, long description string)
        /// </summary>
        /// <param name="commandDescription"></param>
        /// <param name="commandUsage"></param>
        /// <param name="argumentExampleNotesTuples"></param>
        /// <param name="endingNotes"></param>
        public static void PrintUsageGeneric(string commandDescription, string[] commandUsage, List<Tuple<string, string, string>> argumentExampleNotesTuples, string endingNotes)
        {
            //print overall description string
            Console.WriteLine();
            Console.WriteLine(commandDescription);
            Console.WriteLine();

            //print usage(s)
            Console.WriteLine("Usage:");
            string usage = string.Empty;

            foreach(string usageStr in commandUsage)
            {
                // Each usage line gets " OR" plus a newline; the Remove below drops the last " OR"
                // and, on a two-character newline, the newline.
                usage += "  " + usageStr + " OR" + Environment.NewLine;
            }

            // An empty commandUsage leaves an empty string and Remove would throw.
            usage = usage.Remove(usage.Length - 4);
            Console.WriteLine(usage);
            Console.WriteLine();

            //if we have arguments in our arg list, print a final column with the (Longest arg block, short description string, long description string)
            int maxArgLength = 0;

            foreach(Tuple<string, string, string> tuple in argumentExampleNotesTuples)
            {
                if(tuple.Item1.Length > maxArgLength)
                {
                    maxArgLength = tuple.Item1.Length;
                }
            }

            Console.WriteLine("Command arguments:");
            foreach(Tuple<string, string, string> tuple in argumentExampleNotesTuples)
            {
                string str = "  " + tuple.Item1.PadRight(maxArgLength) + " : " + (string.IsNullOrWhiteSpace(tuple.Item2) ? string.Empty : tuple.Item2);

                List<string> additionLines = new List<string>();
                if(!string.IsNullOrWhiteSpace(tuple.Item3))
                {
                    string[] splitLongs = tuple.Item3.Split('\n');
                    foreach(string longStr in splitLongs)
                    {
                        // The 5 extra spaces equal the two-space indent plus " : ", aligning long
                        // descriptions under short ones.
                        additionLines.Add(string.Empty.PadRight(maxArgLength + 5) + longStr);
                    }
                }

                Console.WriteLine(str);
                if(additionLines.Count != 0)
                {
                    //add 5 to align positions
                    foreach(string addLineStr in additionLines)
                    {
                        Console.WriteLine(addLineStr);
                    }
                }
            }

            Console.WriteLine();

            if(!string.IsNullOrWhiteSpace(endingNotes))
            {
                Console.WriteLine(endingNotes);
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Checks a given number field in the arg for being "--help", "-help" or "/?", and prints the usage and exits safely if that field is present.
        /// NOTE: Make sure you print the usage yourself when !checkresult in the case of a command line input error.
        /// </summary>
        /// <param name="args">arg collection</param>
        /// <param name="argumentNumber">argument to check for help string</param>
        /// <param name="onFoundHelpArgument">Delegate to call when found.</param>
        /// <returns></returns>
        public static bool CheckForHelpArgument(string[] args, int argumentNumber, Action onFoundHelpArgument)
        {
            List<string> helpArguments = new List<string>() { "--help", "-help", "/?" };

            // An index beyond the arguments, including an empty array, is reported as no help
            // found.
            if(args.Length - 1 < argumentNumber)
            {
                return false;
            }

            //check for help flags
            if(helpArguments.Contains(args[argumentNumber], StringComparer.OrdinalIgnoreCase))
            {
                onFoundHelpArgument();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pads the input string with spacers equal to half of the input field width.
        /// </summary>
        /// <param name="input">string to pad</param>
        /// <param name="fieldWidth">total field width</param>
        /// <param name="separationWidth">string with double-wide space between each section</param>
        /// <param name="cutToLength">whether or not to cut the input string to the field length, taking three characters off for "..." when extra padding is to be present</param>
        /// <param name="removeAdditionalLines">Whether to remove any lines beyond the first line.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static string PadCentered(string input, int fieldWidth, int separationWidth, bool cutToLength, bool removeAdditionalLines)
        {
            string returnBuf = string.Empty;

            if(removeAdditionalLines)
            {
                input = input.Split('\r', '\n')[0];
            }

            // Example: "Id" in width 6 with separation 2 gives fill 4, left 2+2 and right 2, for "
            // Id  ".
            var fillAmount = (fieldWidth - input.Length);

            if(fillAmount > 0)
            {
                //string PadCentered with spaces
                var firstFill = fillAmount / 2;
                var lastFill = fillAmount - firstFill;
                // The separation is always added to the left side, so consecutive fields are
                // spaced by it.
                firstFill += separationWidth;

                returnBuf = input.PadLeft(input.Length + firstFill);
                returnBuf = returnBuf.PadRight(returnBuf.Length + lastFill);
            }
            else if(fillAmount == 0)
            {
                returnBuf = input.PadLeft(input.Length + separationWidth);
            }
            else if(fillAmount < 0)
            {
                if(cutToLength)
                {
                    //cut to three extra characters for ellipses and add in padding to end
                    if(fieldWidth > 3)
                    {
                        returnBuf = input.Substring(0, fieldWidth - 3);
                        returnBuf = returnBuf.PadLeft(returnBuf.Length + separationWidth);
                        returnBuf = returnBuf + "...";
                    }
                    else
                    {
                        // A field of three or fewer characters is cut without ellipsis or
                        // separation padding.
                        returnBuf = input.Substring(0, fieldWidth);
                    }
                }
                else
                {
                    // Overlong input is kept whole when not cutting, so later columns shift right.
                    returnBuf = input.PadLeft(input.Length + separationWidth);
                }
            }

            return returnBuf;
        }

        /// <summary>
        /// Sorting function for CommandLineUtilities flags, used for usage printing.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private static int SortCommandLineFlags(CommandLineFlag x, CommandLineFlag y)
        {
            if(x.Position == y.Position && x.Position != PositionRequirement.None)
            {
                // Same positional kind orders by PositionValue; this assumes both have a value.
                return (x.PositionValue - y.PositionValue).Value;
            }
            // End and AfterDelimiter flags sort last, Start flags first, and option flags in
            // between.
            if(x.Position == PositionRequirement.End || x.Position == PositionRequirement.AfterDelimiter)
            {
                return 1;
            }
            if(y.Position == PositionRequirement.End || y.Position == PositionRequirement.AfterDelimiter)
            {
                return -1;
            }
            if(x.Position == PositionRequirement.Start)
            {
                return -1;
            }
            if(y.Position == PositionRequirement.Start)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
