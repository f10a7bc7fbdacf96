namespace Torvovan.Chess
{
	/// <summary>
	/// Summary description for Constantes.
	/// </summary>
	public abstract class Constantes
	{
		/// <summary>
		/// Castling kinds: 1 is kingside, 2 is queenside.
		/// </summary>
		public const int PETIT_ROQUE   = 1;
		public const int GRAND_ROQUE   = 2;

		protected Constantes()
		{
		}
	}
}
