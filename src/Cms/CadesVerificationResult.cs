/*
 * Collects per-signer results together with overall errors and warnings and renders them as one
 * text report.
 */
using System.Text;

namespace Kz.BelvaTro.Cms
{
	public class CadesVerificationResult
	{
		public List<Kz.BelvaTro.Cades.SignerVerificationResult> Signers { get; set; } = new List<Kz.BelvaTro.Cades.SignerVerificationResult>();
		public List<string> Errors { get; set; } = new List<string>();
		public List<string> Warnings { get; set; } = new List<string>();

		/// <summary>
		/// Errors and warnings come first, each only when non-empty. With no signers the report
		/// ends with a notice. Otherwise each signer's own report follows under a heading numbered
		/// from 1, so two signers give Signer 1 and Signer 2.
		/// </summary>
		public string GetResultToString()
		{
			var sb = new StringBuilder();
			sb.AppendLine("=== CAdES Verification Result ===");

			if (Errors.Count > 0)
			{
				sb.AppendLine("Errors:");
				foreach (var error in Errors)
				{
					sb.AppendLine($"  - {error}");
				}
			}

			if (Warnings.Count > 0)
			{
				sb.AppendLine("Warnings:");
				foreach (var warning in Warnings)
				{
					sb.AppendLine($"  - {warning}");
				}
			}

			if (Signers.Count == 0)
			{
				sb.AppendLine("No signers found.");
				return sb.ToString();
			}

			for (int i = 0; i < Signers.Count; i++)
			{
				sb.AppendLine();
				sb.AppendLine($"--- Signer {i + 1} ---");
				sb.AppendLine(Signers[i].GetResultToString());
			}

			return sb.ToString();
		}
	}

}
