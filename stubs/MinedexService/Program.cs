// Stand-in for the installed MinedexService: TordaRia reads only its assembly version.
namespace MinedexService
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
