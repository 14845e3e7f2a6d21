/*
 * Holds a task's subject, start and due dates, state and status, converted from a MapiMessage,
 * plus a generator of five placeholder tasks. Completion is read from Status, and the date/time
 * text from StartDate.
 */
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;

namespace PrineRio.Models
{
    public class TaskInfo
    {
        public required string Subject { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public MapiTaskState State { get; set; }
        public MapiTaskStatus Status { get; set; }

        public bool IsCompleted => Status == MapiTaskStatus.Complete;
        public string Date => StartDate.ToString("d MMM yyyy");
        public string Time => StartDate.ToString("h:mm tt");

        public static TaskInfo FromMapiMessage(MapiMessage mapiMessage)
        {
            // The explicit cast throws InvalidCastException when the converted item is not a
            // MapiTask.
            var mapiTask = (MapiTask)mapiMessage.ToMapiMessageItem();
            return new TaskInfo
            {
                Subject = mapiTask.Subject,
                StartDate = mapiTask.StartDate,
                DueDate = mapiTask.DueDate,
                State = mapiTask.State,
                Status = mapiTask.Status,
            };
        }

        public static ObservableCollection<TaskInfo> GenerateDummyData()
        {
            var random = new Random();
            var dummyCollection = new ObservableCollection<TaskInfo>();

            // Start dates span 10 days before now to 9 days after it, and due dates fall 1 to 19
            // days ahead. Both are drawn independently, so a due date may come before its start
            // date. State and Status are random integers from 0 through 4 cast to the enums.
            for (int i = 0; i < 5; i++)
            {
                var task = new TaskInfo
                {
                    Subject = $"Task {i + 1}",
                    StartDate = DateTime.Now.AddDays(random.Next(-10, 10)),
                    DueDate = DateTime.Now.AddDays(random.Next(1, 20)),
                    State = (MapiTaskState)random.Next(0, 5),
                    Status = (MapiTaskStatus)random.Next(0, 5),
                };

                dummyCollection.Add(task);
            }
            return dummyCollection;
        }
    }
}
