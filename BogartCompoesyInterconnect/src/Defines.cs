/*
 * Named-pipe base addresses and endpoint names; Utils.CheckPipe joins a base and a name with a
 * slash to form one address.
 */
namespace BogartCompoesyInterconnect
{
    public class Defines
    {
        public const string CompoesyHostAddress = @"net.pipe://bcic/c";
        public const string BogartHostAddress = @"net.pipe://bcic/b";

        public const string CompoesyEndpoint = "Compoesy";
        public const string BogartEndpoint = "Bogart";
    }
}
