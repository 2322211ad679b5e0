using System;
using System.Text;

namespace TALRETRA.LDAPSync.Helpers
{
    public static class PIN
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Returns a string of the given number of random digits.
        /// </summary>
        public static string GenerateRandom(int length)
        {
            var pin = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                pin.Append((char)('0' + random.Next(10)));
            }
            return pin.ToString();
        }
    }
}
