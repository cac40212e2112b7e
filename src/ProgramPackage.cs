/// <summary>
/// Fixed package data: an id and title passed to setup, the setup file name, its expected SHA-256
/// hex digest and exact byte size, and a download address.
/// </summary>
static class ProgramPackage
{
    internal const int Id = 1;
    internal const string Title = "Inwentarz Żywy";
    internal const string SetupFile = "SelsalinDesktop.exe";
    internal const string SetupHash = "2EFE7F4835497F5B35DB1DF18C62FB82DCF287B2A07A4514EAED0DECDC91F61A";
    internal const long SetupSize = 363738984L;
    internal static readonly string DownloadUrl = "https://downloads.example/desktop/SelsalinDesktop-0.14.103.exe";
}
