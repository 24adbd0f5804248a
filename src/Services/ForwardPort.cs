/*
 * Declares an empty internal class with no members or behavior.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace ObsaVan.Services;
internal class ForwardPort
{

}
