namespace EvleBex.Core;

/// <summary>
/// Servis günlüğü: her satır zaman damgasıyla dosyanın sonuna eklenir; konsol kipinde
/// ekrana da yazılır. İstek iş parçacıklarından ve arka plan döngülerinden aynı anda
/// çağrılabilir.
/// </summary>
public sealed class Gunluk
{
    private readonly string _yol;
    private readonly bool _konsol;
    private readonly object _kilit = new();

    public Gunluk(string yol, bool konsol)
    {
        _yol = yol;
        _konsol = konsol;
    }

    public void Yaz(string satir)
    {
        var metin = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {satir}";
        lock (_kilit)
        {
            if (_konsol) Console.WriteLine(metin);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
                File.AppendAllText(_yol, metin + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
