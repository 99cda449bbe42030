/*
 * Turns a byte count into text, dividing by 1024 per unit up to TB; 2048 gives "2 KB".
 */
namespace AppRescate.Models;

public static class Format
{
    public static string Bytes(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes} B" : $"{v:0.#} {u[i]}";
    }
}
