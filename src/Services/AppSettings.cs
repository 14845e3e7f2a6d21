/*
 * Carries the last opened file path as one settable string property.
 */
using System.Text.Json;

namespace PrineRio.Services
{
    public class AppSettings
    {
            public string LastOpenedFile { get; set; }
    }
}
