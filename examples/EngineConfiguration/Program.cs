using System.Text.Json;
using System.Text.Json.Nodes;
using GalneZo.Core;

// Reads a connection as the control server sends it (account and outbound) from standard input,
// and prints the engine configuration that the agent would start for the mode given as argument.
try
{
    var connection = JsonNode.Parse(Console.In.ReadToEnd())!.AsObject();
    var mode = args.FirstOrDefault() ?? "";
    var configuration = TunnelConfiguration.Build(connection, 10808, Contracts.RandomSecret(), Contracts.RandomSecret(),
        mode, mode == ConnectionMode.Proxy ? 10809 : 0);
    Console.WriteLine(configuration.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    return 0;
}
catch (ClientFailure failure)
{
    Console.Error.WriteLine(failure.Code);
    return 1;
}
