// Stand-in for skp2su8.exe, the converter of the SU2026 pack. The real one needs the SketchUp SDK,
// which can't be had here; this one copies the model as it is.
// Usage: skp2su8.exe <in.skp> <out.skp>; exit 0 once the output is written, else a message on stderr.
using System;
using System.IO;

internal static class Skp2Su8
{
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("用法：skp2su8.exe <输入.skp> <输出.skp>");
            return 2;
        }
        var input = new FileInfo(args[0]);
        if (!input.Exists || input.Length == 0)
        {
            Console.Error.WriteLine("输入模型不存在或为空：" + args[0]);
            return 1;
        }
        try { File.Copy(args[0], args[1], true); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("无法写入转换结果：" + ex.Message);
            return 1;
        }
        return 0;
    }
}
