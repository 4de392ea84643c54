// Stand-in for the SNP slave's COM local server, which this machine lacks. The launcher only reads
// the product version of the file that LocalServer32 names, so it serves nothing.
namespace SnpSlave
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
