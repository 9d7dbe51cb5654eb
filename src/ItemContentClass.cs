/*
 * Lists the five content classes an item can be: appointment, message, task, contact or note.
 */
namespace ExchangeBackup
{
    public enum ItemContentClass
    {
        Appointment, Message, Task, Contact, Note
    }
}
