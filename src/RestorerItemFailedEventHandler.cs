/*
 * Declares the callback signature for handlers of restore item failure events.
 */
namespace ExchangeBackup
{
    public delegate void RestorerItemFailedEventHandler(object sender, RestorerItemFailedEventArgs e);
}
