/*
 * Drives one Authentication instance through serial lookup, login, saving and reading user details
 * and a licence update, printing the serial and each Response's fields.
 */
using System;

namespace GalveLio.Example
{
    class Program
    {
        // Arguments: username password product firstname lastname email
        static void Main(string[] args)
        {
            Authentication auth = new Authentication();

            // Needs all six arguments: args[2] is read first here, and SetUserDetails reads up to
            // args[5], so a shorter list throws.
            Console.WriteLine("Serial: " + auth.Get_Serial(args[2]));
            Print("Login", auth.Login(args[0], args[1], args[2]));
            Print("SetUserDetails", auth.SetUserDetails(args[0], args[1], args[2], args[3], args[4], args[5]));
            Print("GetUserDetails", auth.GetUserDetails(args[0], args[1], args[2]));
            Print("Update", auth.Update(args[0], args[1], 1, args[2]));
        }

        static void Print(string job, Response resp)
        {
            Console.WriteLine(job + ": Status=" + resp.Status + " Error=" + resp.Error + " Message=" + resp.Message);
        }
    }
}
