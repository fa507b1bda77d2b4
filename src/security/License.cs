namespace Kz.BelvaTro.src.security
{
    /// <summary>
    /// Licence of the SDK. No licence ships with this source, so the check always refuses and
    /// the gated entry points end in their refusal message.
    /// </summary>
    public class License
    {
        public bool Check()
        {
            return false;
        }
    }
}
