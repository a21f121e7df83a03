/*
 * Hands out log4net loggers through one shared factory, and makes text usable as a file name by
 * swapping each character the platform forbids for a given one, so "a/b" with a space becomes "a
 * b".
 */
using System;
using System.IO;
using System.Linq;
using log4net;

namespace Brarovo.Framework.Common
{
    public sealed class LogFactory
    {
        private LogFactory()
        {
        }

        public static LogFactory Instance { get; } = new LogFactory();

        public ILog GetLogger(Type type) => LogManager.GetLogger(type);
    }

    public static class FileHelper
    {
        public static string NormalizeFileName(string name, char replacement)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalidChars.Contains(c) ? replacement : c).ToArray());
        }
    }
}
