// Stand-in for Caliburn.Micro's view location, written from its one caller in src/
// (Caliburn.Micro is not served here): the name transformer keeps the rules it is given.
using System.Collections.Generic;

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        public static NameTransformer NameTransformer { get; } = new NameTransformer();
    }

    public class NameTransformer : List<KeyValuePair<string, string>>
    {
        public void AddRule(string replacePattern, string replaceValue)
        {
            this.Add(new KeyValuePair<string, string>(replacePattern, replaceValue));
        }
    }
}
