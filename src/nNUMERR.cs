namespace wd160xaml
{
    // Numéros d'erreur mémorisés par CHostPage pour le sGetLastError
    public enum nNUMERR
    {
        /// <summary>
        /// The values 0 to 3 are stored as int in m_nLastError, so reordering them changes the
        /// reported numbers.
        /// </summary>
        CHAMPNONTROUVE,
        PROPNONTROUVE,
        METHODENONTROUVE,
        METHODEEXECPTION
    }
}
