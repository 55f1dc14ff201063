using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    internal class FileDeleteFileStream : FileStream
    {
        private string fileName;

        /// <summary>
        /// Создает поток к файлу, который удаляется после закрытия
        /// </summary>
        public FileDeleteFileStream(string path, System.IO.FileMode mode):
            base(path,mode)
        {
            fileName = path;           
            Mode = mode;
        }

        /// <summary>
        /// Режим открытия 
        /// </summary>
        public System.IO.FileMode Mode { get; }

        /// <summary>
        /// Закрывает поток (Удаляет файл после закрытия)
        /// </summary>
        protected override void Dispose(bool disposing)
        {

            base.Dispose(disposing);
            try
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
            }
            catch
            { }
        }
    }
}
