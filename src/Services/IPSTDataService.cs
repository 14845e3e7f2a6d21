/*
 * Declares an asynchronous contract for listing a PST file's folders, given its path, with one
 * method each for mail, contacts, calendar entries, tasks and notes.
 */
using Aspose.Email.Storage.Pst;

namespace PrineRio.Services;

public interface IPSTDataService
{
    Task<IEnumerable<FolderInfo>> GetEmailFoldersAsync(string pstFilePath);
    Task<IEnumerable<FolderInfo>> GetContactFoldersAsync(string pstFilePath);
    Task<IEnumerable<FolderInfo>> GetCalendarFoldersAsync(string pstFilePath);
    Task<IEnumerable<FolderInfo>> GetTaskFoldersAsync(string pstFilePath);
    Task<IEnumerable<FolderInfo>> GetNoteFoldersAsync(string pstFilePath);
}
