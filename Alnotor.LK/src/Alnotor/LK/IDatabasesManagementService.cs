using Alnotor.LK.Models;
using System.Threading.Tasks;

namespace Alnotor.LK
{
    public interface IDatabasesManagementService
    {
        Task<bool> CreateOrChangeDatabase(DatabaseDTO databaseInfo);
        Task DeleteDatabase(DatabaseForDeletionDTO databaseInfo);
        /// <summary>Отправляет запрос на добавление или изменение новой базы данных в Личном кабинете, затем, если новая принята, запрос на удаление старой</summary>
        Task ChangeDatabaseIfIdIsNew(DatabaseForDeletionDTO oldDatabaseInfo, DatabaseDTO newDatabaseInfo);
    }
}
