/*
 * Console updater that stops the running terminal process and refuses to continue unless its
 * recorded version matches the updater version on the server. It then offers to install the server
 * build or to roll back to the backups the last install left. Installing renames the executable to
 * a .bak file and copies version.ini to version.ini.bak.old before downloading replacements, and
 * rolling back restores exactly those two files. One WebClient serves every server request, using
 * a base address from the UPDATE_SERVER environment variable or a built-in default. Exit code 10
 * means a stale updater and 5 a cancelled rollback.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.IO;

namespace update
{
    class Program
    {
        static void Main(string[] args)
        {
            string updaterVersion = "1.0.0";
            // The updater writes its own version here first, so the read on the next line but one
            // returns this same value, and the freshness check compares the server text against
            // it.
            System.IO.File.WriteAllText("updversion.ini", updaterVersion);
            // version.ini must exist in the working directory, and its raw text, including any
            // trailing newline, is what gets shown and matched below.
            string installedVersion = System.IO.File.ReadAllText("version.ini");
            string savedUpdaterVersion = System.IO.File.ReadAllText("updversion.ini");
            WebClient client = new WebClient();
            // The base address must end with a slash, because file names are appended to it
            // directly.
            string server = Environment.GetEnvironmentVariable("UPDATE_SERVER") ?? "https://updates.example/MultiTerminalUpdater/main/";
           
            Console.Title = "Центр обновлений MultiPlayer";
            Console.WriteLine("Завершение MultiTerminal...");

            Process.Start("cmd.exe","/C taskkill /im MultiTerminal.exe");
            // Проверяем актуальность обновлятора.
            if (savedUpdaterVersion == client.DownloadString(server + "updateversion.txt"))
            {

            }
            else
            {
                Console.WriteLine("Ошибка, код 10, Старая версия обновлятора!");
                Thread.Sleep(2000);
                Environment.Exit(10);
            }

            Console.Clear();

            Console.WriteLine("Версия MultiTerminal на сервере: " + client.DownloadString(server + "version.txt"));
            Console.WriteLine("Ваша версия MultiTerminal: " + installedVersion);
            Console.WriteLine("Добро пожаловать в Центр обновлений MultiPlayer!");
            Console.WriteLine("Выберите действие: ");
            Console.WriteLine("1. Установка обновлений");
            Console.WriteLine("2. Удаление обновлений");
            string action = Console.ReadLine();
            switch (action)
            {

                case "1":
                    Console.Clear();
                    // The install counts as up to date when the server text contains the installed
                    // text, for example server "0.3.1" and installed "0.3.1". The break then
                    // leaves Main normally with exit code 0.
                    if (client.DownloadString(server + "version.txt").Contains(installedVersion))
                    {
                        Console.WriteLine("У вас уже установлены все последнии обновления!");
                        Console.WriteLine("Нажмите любую кнопку для выхода...");
                        Console.ReadKey();
                        break;
                    }
                    else
                    {
                        // Backups are made before the downloads and overwrite older ones, so only
                        // the most recent install can be rolled back.
                        System.IO.File.Move("MultiTerminal.exe", "MultiTerminal.exe.bak", true);
                        System.IO.File.Copy("version.ini", "version.ini.bak.old", true);
                        client.DownloadFile(server + "MultiTerminal.exe", "MultiTerminal.exe");
                        client.DownloadFile(server + "version.ini", "version.ini");
                        Console.WriteLine("Обновления установлены!");
                        Console.WriteLine("Нажмите любую кнопку для выхода...");
                        Console.ReadKey();
                        Environment.Exit(0);
                    }
                    break;

                case "2":
                    Console.Clear();
                    Console.WriteLine("ВНИМАНИЕ! Поддержка версий 0.2.2- прекращена! Теперь будет невозможно откатится на прошлые версии посли обновления!");
                    Console.WriteLine("Напишите \"pardon\" что бы отменить последующие действия, или же нажмите \"Enter\" что бы продолжить откат");
                    string answer = Console.ReadLine();

                    // Only "pardon" cancels; an empty line or any other answer falls through to
                    // the rollback.
                    switch (answer)
                    {
                        case "pardon":
                            Environment.Exit(5);
                            break;
                        case "":
                            break;
                    }
                    Console.WriteLine("Удаляем обновление...");
                    // Both backups are required. Moving them back uses them up, so a second
                    // rollback finds nothing and reports that there are no updates.
                    if (System.IO.File.Exists("MultiTerminal.exe.bak") && System.IO.File.Exists("version.ini.bak.old"))
                    {
                        System.IO.File.Delete("MultiTerminal.exe");
                        System.IO.File.Move("MultiTerminal.exe.bak", "MultiTerminal.exe");
                        System.IO.File.Delete("version.ini");
                        System.IO.File.Move("version.ini.bak.old", "version.ini");
                        Console.WriteLine("Текущее обновление удалено!");
                        Console.WriteLine("Нажмите любую кнопку для выхода...");
                        Console.ReadKey();
                        Environment.Exit(0);
                    }
                    else
                    {
                        Console.WriteLine("На вашем компьютере нету новых обновлений");
                        Console.WriteLine("Нажмите любую кнопку для выхода...");
                        Console.ReadKey();
                        Environment.Exit(0);
                    }
                    break;

                // Any choice other than "1" or "2" shows a red message and exits after five
                // seconds.
                default:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Неизвестный символ. Выходим из программы...");
                    Thread.Sleep(5000);
                    Environment.Exit(0);
                    break;
            }
            
        }
    }
}
