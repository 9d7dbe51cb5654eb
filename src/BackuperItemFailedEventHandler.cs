/*
 * Declares the callback signature for handlers of backup item failure events.
 */
namespace ExchangeBackup
{
    public delegate void BackuperItemFailedEventHandler(object sender, BackuperItemFailedEventArgs e);
}
