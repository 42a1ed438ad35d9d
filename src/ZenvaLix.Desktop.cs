using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using ZenvaLix.Desktop.Observation;
using System.Windows.Forms;

namespace ZenvaLix.Desktop
{
    /// <summary>
    /// Cajón de continuidad, en simulación.
    ///
    /// Pide 'abrir cajón' el evento ELEGIBLE MÁS RECIENTE — una reapertura manual
    /// inmediata sigue siendo operación de mesa. Nunca Infocaja. No envía nada:
    /// si alguna vez llegara un pulso real tendría que ser intentado y no
    /// verificable. La implantación del envío real queda aparte,
    /// detrás de un interruptor y con la impresora y la operación disponibles.
    /// </summary>
    public sealed record PulseSimulationResult(bool Requested, bool Sent, string Detail);

    /// <summary>
    /// Simulation only: every result it builds has Sent false, so nothing reaches a printer from
    /// here.
    /// </summary>
    public static class PulseSimulator
    {
        /// <summary>
        /// El evento del que partiría el pulso. Siempre el último: una
        /// reapertura manual inmediata sigue siendo operación de mesa, y cada
        /// apertura posterior cancelaría la anterior. Sólo cuenta si es
        /// elegible (caja física).
        /// </summary>
        public static PulseSimulationResult Simulate(ObservationEvent? observation)
        {
            // No event yields Requested false with a fixed reason, so callers can tell an empty
            // case from a blocked request.
            if (observation is null)
                return new PulseSimulationResult(false, false,
                    "Sin evento; no se preparó ningún pulso.");
            // Requested mirrors PulseEligible; Sent stays false even for eligible events, and only
            // the detail text differs between the two cases.
            return new PulseSimulationResult(observation.PulseEligible, false,
                observation.PulseEligible
                    ? "Solicitud simulada bloqueada: la simulación nunca envía."
                    : "Evento no elegible; simulación seca sin envío.");
        }
    }
}
