public static class Start
{
    public static int Main(string[] args) { return 0; }
}
