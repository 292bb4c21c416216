/*
 * Either renders a fixed annotation sample to a PNG and exits, or makes sure only one instance
 * runs through a named mutex before it starts the WPF application. Main reads the log level from
 * settings and tries to take the mutex: it waits up to ten seconds when restarting and does not
 * wait otherwise. It then hands off to Run, which installs error handlers that log through
 * LogText, builds the AppController and runs the dispatcher. The mutex is released after Run
 * returns, but only if it was acquired.
 */
using System.Windows;
using System.Windows.Threading;
using OpenPrintManager.Core;

namespace OpenPrintManager;

public static class Program
{
    /// <summary>
    /// The "Local\\" prefix scopes the mutex to the current Windows session.
    /// </summary>
    const string MutexName = "Local\\OpenPrintManager.InstanciaUnica";

    /// <summary>
    /// Draws a 560x320 BGRA checkerboard and layers shapes over it: two mosaic regions (the second
    /// blurred), text in several fonts, styles and fills, and four arrow styles. ShapeRenderer
    /// renders the result, which is saved as PNG at path.
    /// </summary>
    static void RenderTest(string path)
    {
        var bmp = new byte[560 * 320 * 4];
        Array.Fill(bmp, (byte)0xFF);
        // fundo xadrez para o mosaico e o desfoque terem o que esconder
        for (int y = 0; y < 320; y++)
            for (int x = 0; x < 560; x++)
            {
                // The squares are 6 pixels on a side. Pixel (7,2) gives 1+0=1, which is odd, so it
                // is light; pixel (13,0) gives 2, so it is dark.
                bool dark = ((x / 6) + (y / 6)) % 2 == 0;
                // Each pixel takes four bytes, in row-major order, so pixel (1,1) starts at
                // (560+1)*4 = 2244. Alpha stays 0xFF from the earlier fill.
                int o = (y * 560 + x) * 4;
                bmp[o] = (byte)(dark ? 40 : 230);       // B
                bmp[o + 1] = (byte)(dark ? 160 : 230);  // G
                bmp[o + 2] = (byte)(dark ? 220 : 60);   // R
            }
        var src = System.Windows.Media.Imaging.BitmapSource.Create(560, 320, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bmp, 560 * 4);
        List<Annotation.Shape> shapes = [new Annotation.Shape { Kind = Annotation.ShapeKind.Mosaic, Level = 14,
            Pts = [new Point(20, 20), new Point(170, 120)] },
          new Annotation.Shape { Kind = Annotation.ShapeKind.Mosaic, Level = 6, Blur = true,
            Pts = [new Point(200, 20), new Point(350, 120)] }];
        AddText(20, 150, "Normal Segoe", false, false, false, "Segoe UI", 21);
        AddText(20, 180, "Negrito itálico", true, true, false, "Segoe UI", 24);
        AddText(280, 150, "Contorno", false, false, true, "Consolas", 28);
        AddText(280, 190, "Times 32", true, false, true, "Times New Roman", 32);
        AddText(20, 230, "Fundo solido", false, false, false, "Segoe UI", 24);
        // shapes[^1] is the shape the previous AddText just appended, so these lines set the color
        // and fill of "Fundo solido" only.
        shapes[^1].Color = System.Windows.Media.Colors.Black;
        shapes[^1].Fill = System.Windows.Media.Color.FromArgb(255, 255, 235, 0);
        AddText(280, 240, "Fundo translucido", false, false, false, "Segoe UI", 24);
        shapes[^1].Fill = System.Windows.Media.Color.FromArgb(128, 255, 255, 255);
        AddArrow(Annotation.ArrowStyle.Taper, 30, 140, 220, 30, "");
        AddArrow(Annotation.ArrowStyle.Wedge, 260, 140, 450, 30, "");
        AddArrow(Annotation.ArrowStyle.Numbered, 50, 290, 220, 190, "1");
        AddArrow(Annotation.ArrowStyle.Numbered, 280, 190, 450, 290, "12");
        var rendered = Annotation.ShapeRenderer.Render(src, shapes);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));
        using var fs = File.Create(path);
        enc.Save(fs);
        // Ends the body so the local functions below are not reached as statements.
        return;
        void AddArrow(Annotation.ArrowStyle st, double x1, double y1, double x2, double y2, string t) => shapes.Add(new Annotation.Shape
        {
            Kind = Annotation.ShapeKind.Arrow, Color = System.Windows.Media.Colors.Red, Width = 3, Text = t, ArrowStyle = st,
            Pts = [new Point(x1, y1), new Point(x2, y2)],
        });
        void AddText(double x, double y, string txt, bool b, bool i, bool o, string fam, double sz) => shapes.Add(new Annotation.Shape
        {
            Kind = Annotation.ShapeKind.Text, Color = System.Windows.Media.Colors.Red, Text = txt,
            Bold = b, Italic = i, Outline = o, FontName = fam, PxSize = sz, Pts = [new Point(x, y)],
        });
    }

    /// <summary>
    /// WPF needs its UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The argument after --render-test is the output path. If the flag is the last argument,
        // it is ignored and normal startup continues.
        int ri = Array.IndexOf(args, "--render-test");
        if (ri >= 0 && ri + 1 < args.Length) { RenderTest(args[ri + 1]); return 0; }

        // --snip-test age sobre a instância já em execução: não sai se ela existir.
        bool snipTest = args.Contains("--snip-test") || args.Contains("--snip-test-select")
            || args.Contains("--snip-test-select-edge") || args.Contains("--snip-now");
        // Reiniciar por baixo: o processo novo espera a saída do antigo soltar o mutex.
        bool reiniciar = args.Contains("--reiniciar");
        // Any failure while loading or converting the configured level leaves the level at 1.
        try { _logLevel = Convert.ToInt32(SettingsStore.Load(SettingsStore.ConfigPath()).LogNivel); }
        catch (Exception) { _logLevel = 1; }
        using var mutex = new Mutex(false, MutexName);
        bool temMutex;
        // The wait still grants ownership when the previous owner ended without releasing, so that
        // case counts as acquired.
        try { temMutex = mutex.WaitOne(reiniciar ? TimeSpan.FromSeconds(10) : TimeSpan.Zero); }
        catch (AbandonedMutexException) { temMutex = true; }
        // A normal launch that finds another instance holding the mutex exits with code 0.
        // Snip-test flags carry on without the mutex.
        if (!temMutex && !snipTest)
            return 0;
        try
        {
            return Run(snipTest, args);
        }
        finally
        {
            if (temMutex)
                mutex.ReleaseMutex();
        }
    }

    static int Run(bool snipTest, string[] args)
    {
        // With OnExplicitShutdown, closing windows does not end app.Run; it returns only after an
        // explicit Shutdown call.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) =>
        {
            try { LogText("Erro nao tratado (interface): " + e.Exception); }
            catch (Exception) { }
            // Marking the exception handled keeps the dispatcher running after the error is
            // logged.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try { LogText("Erro fatal: " + e.ExceptionObject); }
            catch (Exception) { }
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            try { LogText("Tarefa sem tratamento: " + e.Exception); }
            catch (Exception) { }
            // Marking the task exception observed keeps it from being escalated after it has been
            // logged.
            e.SetObserved();
        };
        AppController? controller = null;
        // If construction throws, the error is logged and the program exits with 1 without ever
        // running the dispatcher.
        try { controller = new AppController(snipTest, args); }
        catch (Exception ex)
        {
            try { LogText("Falha ao iniciar o programa: " + ex); } catch (Exception) { }
            return 1;
        }
        int codigo = app.Run();
        // Runs after the dispatcher loop has ended; controller is non-null here because a failed
        // construction already returned.
        controller?.Quit();
        return codigo;
    }

    /// <summary>Registro antes da existência do AppController (mesma regra de gravação).</summary>
    static void LogText(string msg)
    {
        // Gives the message level 1 along with the current _logLevel to SettingsStore.Log. Any
        // exception is swallowed, so logging can never take down the handlers that call it.
        try { SettingsStore.Log(1, _logLevel, msg); }
        catch (Exception) { }
    }

    /// <summary>
    /// Stays at 1 until Main reads the configured value, and also whenever reading it fails.
    /// </summary>
    static int _logLevel = 1;
}
