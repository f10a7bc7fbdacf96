/*
 * Declares eleven status codes with fixed consecutive values, ST_OK at zero through
 * ST_EXCEPTION_RAISED at ten.
 */
namespace Torvovan.Chess
{
	public enum LoadStatus
	{
		ST_OK = 0,
		ST_ANNULE = 1,
		ST_VIDE = 2,
		ST_ERR_OUVERTURE = 3,
		ST_ERR_POS_INITIALE = 4,
		ST_ERR_PGN_HEADERS = 5,
		ST_TOK_INCONNU = 6,
		ST_VAR_ANORMAL = 7,
		ST_COUP_REFUSE = 8,
		ST_COUP_VAR_REFUSE = 9,
		ST_EXCEPTION_RAISED = 10
	}
}
