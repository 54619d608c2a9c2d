// Stand-in for the maker's payment/licence server, which cannot be had here. See PaymentServerApp.cs.
namespace PaymentServer;

public static class Program
{
    public static void Main(string[] args) => PaymentServerApp.Build(args).Run();
}
