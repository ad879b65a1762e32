using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace neovim_wsl
{
    class Program
    {
        #region const vals
        /// <summary>
        /// Listen Path
        /// </summary>
        private const string LISTEN = "127.0.0.1:7777";

        /// <summary>
        /// bash path
        /// </summary>
        private const string BASH = "bash.exe";

        /// <summary>
        /// bash.exe exec options
        /// 0 : only neovim
        /// 1 : neovim with python2 venv
        /// 2 : neovim with python3 venv
        /// </summary>
        private const string BASH_OPTION0 = "~ --login -c \"nvim --listen {0} --headless\"";
        private const string BASH_OPTION1 = "~ --login -c \"source /home/devuser/nvim-python2/bin/activate ; nvim --listen {0} --headless\"";
        private const string BASH_OPTION2 = "~ --login -c \"source /home/devuser/nvim-python3/bin/activate ; nvim --listen {0} --headless\"";

        /// <summary>
        /// nvim-client
        /// </summary>
        private const string NVIM_CLIENT ="nvim-qt.exe";

        /// <summary>
        /// nvim-client options
        /// </summary>
        private const string NVIM_CLIENT_OPTION = "--no-ext-tabline --no-ext-popupmenu --server {0}";
        #endregion

        #region member
        private static bool is_exit_cli = false;
        private static bool is_exit_svr = false;
        #endregion

        static void Main(string[] args)
        {
            // bash.exe options
            string bash_option = BASH_OPTION0;

            // switch neovim with python venv
            if ((args != null) && (args.Length > 0))
            {
                int option_number;
                // An argument that is not a number, or any number other than 1 or 2, keeps the
                // plain option with no virtual environment.
                if (int.TryParse(args[0], out option_number))
                {
                    if (option_number == 1)
                    {
                        bash_option = BASH_OPTION1; // python2 venv
                    }
                    else if (option_number == 2)
                    {
                        bash_option = BASH_OPTION2; // python3 venv
                    }
                }
            }

            // nvim-server
            Process nvim_serv = new Process();
            nvim_serv.StartInfo.FileName = BASH;
            nvim_serv.StartInfo.CreateNoWindow = true;
            // UseShellExecute must be false for CreateNoWindow to hide the bash console.
            nvim_serv.StartInfo.UseShellExecute = false;
            nvim_serv.StartInfo.ErrorDialog = true;
            // Server and client are formatted with the same LISTEN address, so changing it keeps
            // both sides in step.
            nvim_serv.StartInfo.Arguments = string.Format(bash_option, LISTEN);
            nvim_serv.EnableRaisingEvents = true;
            // Raised on a thread-pool thread, so the wait loop in Main only ever sees this flag
            // change; nothing else stops the server.
            nvim_serv.Exited += (object sender, EventArgs eventArgs) =>
            {
                is_exit_svr = true;
            };

            // nvim-client
            Process nvim_cli = new Process();
            nvim_cli.StartInfo.FileName = NVIM_CLIENT;
            nvim_cli.StartInfo.CreateNoWindow = true;
            nvim_cli.StartInfo.UseShellExecute = false;
            nvim_cli.StartInfo.ErrorDialog = false;
            nvim_cli.StartInfo.Arguments = string.Format(NVIM_CLIENT_OPTION, LISTEN);
            nvim_cli.EnableRaisingEvents = true;
            nvim_cli.Exited += (object sender, EventArgs eventArgs) =>
            {
                is_exit_cli = true;
            };

            try
            {
                // execute neovim
                nvim_serv.Start();
                // Waits until the headless server accepts connections on its listen address,
                // however long it takes to start; if the client starts first it has nothing to
                // attach to.
                string[] listen = LISTEN.Split(':');
                while (!is_exit_svr)
                {
                    try
                    {
                        new TcpClient(listen[0], int.Parse(listen[1])).Dispose();
                        break;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }
                nvim_cli.Start();
            }
            catch (Exception ex)
            {
                // a process failed to start: say why and leave the wait loop
                Console.Error.WriteLine(ex.Message);
                is_exit_cli = true;
            }

            // loop
            // if 'nvim-qt' or 'nvim' is closed, to exit.
            while (true)
            {
                // Polled rather than waited on so that whichever process closes first ends the
                // loop; the other one is then killed below.
                if (is_exit_svr || is_exit_cli) break;
                Thread.Sleep(100);
            }

            // Delete neovim process
            try
            {
                // HasExited throws if the process never started, which is caught below so the
                // client cleanup still runs.
                if (!nvim_serv.HasExited)
                {
                    nvim_serv.Kill();
                }
                nvim_serv.Close();
                nvim_serv.Dispose();
            }
            catch (Exception)
            {
                // nop
            }

            try
            {
                // Kept in its own try so a failure while cleaning up the server cannot leave the
                // client running.
                if (!nvim_cli.HasExited)
                {
                    nvim_cli.Kill();
                }
                nvim_cli.Close();
                nvim_cli.Dispose();
            }
            catch (Exception)
            {
                // nop
            }
        }
    }
}
