using System;
using System.IO;
using System.Linq;

namespace Safe.API.Example
{
    /// <summary>
    /// Uploads a roster file and prints the results token, then the results for each DataKey named.
    /// Arguments: webApiUrl identityUrl clientId clientSecret key rosterFile [dataKey ...]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var adapter = new TokenAuthenticationAdapter(args[0], args[1], args[2], args[3]);
            var key = args[4];
            var token = adapter.UploadRoster(Path.GetFileNameWithoutExtension(args[5]), File.ReadAllText(args[5]), key, true);
            Console.WriteLine(token);
            foreach (var dataKey in args.Skip(6))
            {
                Console.WriteLine(adapter.GetResults(token, Enum.Parse<DataKey>(dataKey), key));
            }
        }
    }
}
