using System.Buffers;
using System.Dynamic;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase
    {

    }
}
