// Stand-in for the maker's support service (online chat and tickets), which cannot be had here. See SupportServerApp.cs.
namespace SupportServer;

public static class Program
{
    public static void Main(string[] args) => SupportServerApp.Build(args).Run();
}
