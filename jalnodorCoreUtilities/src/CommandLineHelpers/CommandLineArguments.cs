/*
 * Fills an arguments object from raw command-line tokens: flag tokens are set wherever they
 * appear, the leftover tokens are read as name-value pairs, and then each non-flag definition
 * checks or defaults its value, gathering every problem into one error list.
 */
namespace jalnodor.Core.Utilities.CommandLineHelpers
{
    public static class CommandLineArguments
    {
        public static Result<Unit, List<string>> Parse<T>(IEnumerable<ArgumentDefinition> argumentDefinitions, IEnumerable<string> rawArguments, T arguments)
        {
            var validationErrors = new List<string>();

            var flagDefinitions = argumentDefinitions.OfType<FlagArgumentDefinition>().ToList();
            var nonFlagArguments = new List<string>();
            // Flags match by exact token text in any position, and the first definition with that
            // name wins.
            foreach (var argument in rawArguments)
            {
                var flagDefinition = flagDefinitions.FirstOrDefault(d => d.Argument == argument);
                if (flagDefinition is not null)
                {
                    flagDefinition.Set(arguments);
                }
                else
                {
                    nonFlagArguments.Add(argument);
                }
            }

            var nonFlagDefinitions = argumentDefinitions.Where(d => d is not FlagArgumentDefinition).ToList();

            // Leftover tokens pair up in order, e.g. [--name, x, --out] gives (--name, x) and
            // (--out); a pair with an unknown name is reported and its value skipped.
            foreach (var argumentPair in nonFlagArguments.ChunkBySize(2))
            {
                var argumentDefinition = nonFlagDefinitions.FirstOrDefault(d => d.Argument == argumentPair.First());
                if (argumentDefinition == null)
                {
                    validationErrors.Add(argumentPair.First() + " is not a supported argument.");
                    continue;
                }
                // A lone trailing name, like --out above, receives the empty string.
                argumentDefinition.Set(arguments, argumentPair.ElementAtOrDefault(1) ?? "");
            }

            foreach (var argumentDefinition in nonFlagDefinitions)
            {
                argumentDefinition.CheckAndSetDefaultValueIfUnset(arguments)
                    .Either(
                            x => x,
                            error => { validationErrors.Add(error); return new Unit(); }
                    );
            }

            return validationErrors.Any() ? Result<Unit, List<string>>.Error(validationErrors) : new Unit();
        }
    }
}
