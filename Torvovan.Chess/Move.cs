/*
 * Models one move as the link between the position before it and the position it leads to, and
 * builds its SAN label. Moves from the same position form a chain through m_pAutre and m_pPrec:
 * the main move has no predecessor and its m_pAutre leads to the first alternative, each
 * alternative pointing back to the one before. Navigation, promotion of a variation and depth
 * updates walk this chain together with each position's Move and PrecMove.
 */
using System;
using System.Text;

namespace Torvovan.Chess
{
	public delegate TypePiece ChoosePromotionPieceProc(object pUserData);

	/// <summary>
	/// Summary description for Move.
	/// </summary>
	public class Move
	{
		/// <summary>
		/// Shared by every move: when set, VerifPromotion asks it for the promotion piece instead
		/// of taking a queen.
		/// </summary>
		public static ChoosePromotionPieceProc ChoosePromotionPiece;

		/// <summary>
		/// Squares are numbered row times 8 plus column. The disambiguation comes from the squares
		/// QuellesPieces puts in tbPiece: the file alone when none of them shares the starting
		/// column, else the rank when none shares the row, else both. Example: a rook move from a1
		/// to a3 with a5 listed shares column 0 but not row 0, so it gets "1" and prints as R1a3.
		/// </summary>
		public Move(Position pPos , Position pResult , int nDepart , int nArrivee , int nNumero)
		{
			m_nDepart	= nDepart;
			m_nArrivee	= nArrivee;
			
			m_case		= 0;
			m_bPrise	= false;
			m_pResult	= pResult;
			m_pPos		= pPos;
			m_pAutre	= null;
			m_pPrec		= null;
			m_roque		= 0;
			m_nNumero	= nNumero;
			m_prof		= 0;
			m_promo		= TypePiece.Vide;
			
			m_bEchec	= false;
			m_nNag 		= 0;
			
			m_piece.Vider();

			//On calcul l'ambiguïté
			int[]	tbPiece = new int[10];
			int		nNbPiece;

			pPos.QuellesPieces(pPos.GetPiece(nDepart) , nDepart , nArrivee , tbPiece , out nNbPiece);
			
			if (nNbPiece == 0)
			{
				m_sAmbig = null;
				return;
			}

			int i;
			int col = Position.GetCol(nDepart);

			bool bColUnique = true;

			for (i = 0 ; i < nNbPiece ; i++)
			{
				// s'il y a une autre pièce sur la même colonne on doit préciser la ligne
				if (col == Position.GetCol(tbPiece[i]))
				{
					bColUnique = false;
					break;
				}
			}
			if (bColUnique)
			{
				StringBuilder buffer = new StringBuilder();
				buffer.Append(CharCol(col));
				m_sAmbig = buffer.ToString();
				return;
			}
			
			//Ambiguité d'une ligne
			bool bLigUnique = true;
			int lig = Position.GetLig(nDepart);

			for (i = 0 ; i < nNbPiece ; i++)
			{
				// s'il y a une autre pièce sur la même ligne on doit préciser la case
				if (lig == Position.GetLig(tbPiece[i]))
				{
					bLigUnique = false;
					break;
				}
			}
			if (bLigUnique)
			{
				StringBuilder buffer = new StringBuilder();
				buffer.Append(CharLig(lig));
				m_sAmbig = buffer.ToString();
				return;
			}

			// On doit préciser la case de départ
			StringBuilder buffer2 = new StringBuilder();
			buffer2.Append(CharCol(col));
			buffer2.Append(CharLig(lig));

			m_sAmbig  = buffer2.ToString();
		}

		/// <summary>
		/// Coordinates 0 to 7 map to 'a'..'h' and '1'..'8'; square 12 is column 4, row 1, that is
		/// e2.
		/// </summary>
		private static char CharCol(int col)
		{
			return (char)('a' + col);
		}
		
		private static char CharLig(int lig)
		{
			return (char)('1' + lig);
		}

		public void Delete()
		{
			m_pResult = null;
			m_pAutre  = null;
			m_pPrec   = null;
		}
		
		public int Depart
		{
			get {return m_nDepart;}
		}
		
		public int Arrivee
		{
			get {return m_nArrivee;}
		}

		public int ColDepart
		{
			get {return (m_nDepart % 8);}
		}

		public int LigDepart
		{
			get {return (m_nDepart / 8);}
		}

		public int ColArrivee
		{
			get {return (m_nArrivee % 8);}
		}

		public int LigArrivee
		{
			get {return (m_nArrivee / 8);}
		}

		/// <summary>
		/// Indents by three spaces per variation depth.
		/// </summary>
		public override string ToString()
		{
			if (m_prof == 0) return GetLabel(true, false);

			string blank = new string(' ', m_prof * 3);
			
			return blank + GetLabel(true , false);
		}
		
		/// <summary>
		/// Builds the label from the position before the move: the number with ". " or "... " for
		/// Black, then castling, a piece letter with disambiguation, or a pawn capture's starting
		/// file, then x and the target square, =Q style promotion and + for check. With bNag a NAG
		/// prints as " $3"; without it NAGs 1 to 6 print as symbols, 3 as "!!".
		/// </summary>
		public string GetLabel(bool bNum , bool bNag)
		{
			StringBuilder buffer = new StringBuilder(32);
			
			int	nDepartCol = this.ColDepart;
			int	nDepartLig = this.LigDepart; 
			int	nArriveeCol = this.ColArrivee;
			int	nArriveeLig = this.LigArrivee;
            
			TypePiece	eType;
			Piece	piece = m_pPos.GetPiece(nDepartCol , nDepartLig);
			eType	= piece.Type;

			if (bNum) 
			{
				buffer.Append(m_nNumero);

				if (m_pPos.GetPiece(nDepartCol , nDepartLig).Couleur == CouleurPiece.Noir)
					buffer.Append("... ");
				else
					buffer.Append(". ");
			}

			if (eType == TypePiece.Roi)
			{
				if (m_roque == 0)
				{
					buffer.Append('K');
					if (m_bPrise) 
						buffer.Append('x');
					buffer.Append(CharCol(nArriveeCol));
					buffer.Append(CharLig(nArriveeLig));
				}
				else if (m_roque == Constantes.PETIT_ROQUE)
					buffer.Append("O-O");
				else if (m_roque == Constantes.GRAND_ROQUE)
					buffer.Append("O-O-O");
			}
			else if (eType != TypePiece.Pion)
			{
				switch (eType)
				{
					case TypePiece.Fou		: buffer.Append('B');break;
					case TypePiece.Cavalier	: buffer.Append('N');break;
					case TypePiece.Tour		: buffer.Append('R');break;
					case TypePiece.Dame		: buffer.Append('Q');break;
				}

				if (m_sAmbig != null) 
					buffer.Append(m_sAmbig);
				if (m_bPrise) 
					buffer.Append('x');

				buffer.Append(CharCol(nArriveeCol));
				buffer.Append(CharLig(nArriveeLig));
			}
			else
			{
				if (m_bPrise) 
				{
					buffer.Append(CharCol(nDepartCol));
					buffer.Append('x');
				}
				buffer.Append(CharCol(nArriveeCol));
				buffer.Append(CharLig(nArriveeLig));
			}

			switch (m_promo)
			{
				case TypePiece.Dame			:buffer.Append("=Q");break;
				case TypePiece.Tour			:buffer.Append("=R");break;
				case TypePiece.Cavalier		:buffer.Append("=N");break;
				case TypePiece.Fou			:buffer.Append("=B");break;
			}

			if (this.Echec) 
				buffer.Append('+');

			if (bNag && (m_nNag > 0)) 
				buffer.AppendFormat(" ${0}" , m_nNag);
			else if ((m_nNag >= 1) && (m_nNag <= 6))
				buffer.Append(Move.sNagLabels[m_nNag - 1]);
            
			return buffer.ToString();
		}
			
		public string GetLabel(bool bNum)
		{
			return GetLabel(bNum , false);
		}

		public string GetLabel()
		{
			return GetLabel(true , false);
		}
		
		/// <summary>
		/// Only the main move answers with its first alternative; inside the chain
		/// AlternativeSuivante gives the next one, and Suivant ignores the difference.
		/// </summary>
		public Move Alternative
		{
			get
			{
				if (m_pPrec != null) return null;
				return m_pAutre;
			}
		}

		public Move AlternativeSuivante
		{
			get
			{
				if (m_pPrec != null) return m_pAutre;
				return null;
			}
		}

		public Move Suivant
		{
			get { return m_pAutre; }
		}
		
		/// <summary>
		/// Walks back through earlier positions until a move inside a variation is met, then
		/// follows m_pPrec to the head of that chain; null when every move on the way back is a
		/// main move.
		/// </summary>
		public Move CoupPrincipal
		{
			get
			{
				Move pCoup;
				
				for (pCoup = this ; pCoup != null ; pCoup = pCoup.Position.PrecMove)
				{
					if (pCoup.DebutVariante) break;
				}
			
				if (pCoup == null) return null;

				pCoup = pCoup.m_pPrec;
				
				Move pRes = null;
				while (pCoup != null)
				{
					pRes = pCoup;
					pCoup = pCoup.m_pPrec;
				}
				return pRes;
			}
		}
		// Opérations sur les chaines
		public void AddAlternative(Move pAutre , int prof)
		{
			// Appends pAutre at the end of the chain; depth grows by one only when passing the
			// main move, so every alternative of a depth-0 move gets depth 1.
			if (Suivant != null) 
			{
				Suivant.AddAlternative(pAutre , m_pPrec != null ? prof : prof + 1);
			}
			else
			{
				m_pAutre = pAutre;
				pAutre.m_pPrec = this;
				pAutre.m_prof = m_pPrec != null ? prof : prof + 1;
			}
		}

		public void EffaceAlternatives()
		{
			if (Suivant != null)
			{
				m_pAutre = null;
			}
		}

		/// <summary>
		/// An alternative is spliced out of the chain; a main move is handed to its position's
		/// ResetCoup.
		/// </summary>
		public void Unlink()
		{
			if (m_pPrec != null)
			{
				m_pPrec.m_pAutre = m_pAutre;
				if (m_pAutre != null) 
					m_pAutre.m_pPrec = m_pPrec;
				
				m_pAutre = null;
			}
			else
				m_pPos.ResetCoup();
		}

		/// <summary>
		/// Takes pOld's place between its neighbours; returns true when pOld had no predecessor,
		/// that is, was the main move.
		/// </summary>
		public bool RemplaceChaine(Move pOld)
		{
			Move pNext = pOld.m_pAutre;
			if (pNext != null)
			{
				m_pAutre = pNext;
				pNext.m_pPrec = this;
				pOld.m_pAutre = null;
			}
			else m_pAutre = null;

			pNext = pOld.m_pPrec;
			if (pNext != null)
			{
				m_pPrec = pNext;
				pNext.m_pAutre = this;
				pOld.m_pPrec = null;
				return false;
			}
			else
				m_pPrec = null;
			return true;
		}
        
		public Position Position
		{
			get { return m_pPos; }
		}

		public Position Resultante
		{
			get { return m_pResult; }
		}

		/// <summary>
		/// Fills the captured piece and its square only after SetPrise; otherwise the references
		/// are left untouched and false is returned.
		/// </summary>
		public bool GetPrise(ref Piece pPiece , ref int pCase)
		{
			if (!m_bPrise) return false;
			pPiece	= m_piece;
			pCase	= m_case;
			return true;
		}
		public void SetPrise(Piece Piece , int ep)
		{
			m_piece		= Piece;
			m_case		= ep;
			m_bPrise	= true;
		}

		public int Roque
		{
			set {m_roque = value;}
		}

		public int Numero
		{
			get { return m_nNumero;}
		}
		
		public CouleurPiece Couleur
		{
			get{ return m_pPos.GetPiece(m_nDepart).Couleur; }
		}

		/// <summary>
		/// Finds the move printed just before this one in WritePgn's order, where variations come
		/// before the continuation: for a main move, the end of the previous move's last variation
		/// if it has any, else that previous move; for the first alternative, the main move; for a
		/// later one, the end of the previous alternative's line.
		/// </summary>
		public Move GetJusteAvant()
		{
			if (this.EstPrincipal)
			{
				Move pCoup = m_pPos.PrecMove;
				
				if (pCoup == null) 
					return null;
				
				if (pCoup.EstPrincipal)
				{
					if (pCoup.Suivant != null) 
						return pCoup.GetDerniereAlternative().GetDernier();
					
					return pCoup;
				}

				return pCoup;
			}

			if (this.EstPremiereAlternative)  
				return m_pPrec;
			
			return m_pPrec.GetDernier();
		}

		public int Prof
		{
			get {return m_prof;}
			set {m_prof = value;}
		}

		public bool EstPrincipal
		{
			get {return m_pPrec == null;}
		}

		public bool EstPremiereAlternative
		{
			get {return ((m_pPrec != null) && (m_pPrec.m_pPrec == null));}
		}

		public bool DebutVariante
		{
			get {return m_pPrec != null;}
		}

		/// <summary>
		/// Swaps the nearest move on the way back that is not its position's main move in as main
		/// move, the old main move becoming its first alternative ahead of the rest. Depths shift
		/// up one level: a promoted move at depth 1 goes to 0 with its line, the alternatives to 1.
		/// </summary>
		public void Promote()
		{
			Move pCoup;

			// On trouve la ligne originale en remontant à reculons
			for (pCoup = this ; pCoup != null && pCoup.Position.Move == pCoup ; pCoup = pCoup.Position.PrecMove);
			
			// Il n'y a pas de promotion à faire si on est
			// déjà tout en haut
			if (pCoup == null || pCoup.m_pPrec == null)
				return;

			// On relie le père en "auto-référence"
			pCoup.m_pPrec.m_pAutre = pCoup.m_pAutre;
			if (pCoup.m_pAutre != null) 
				pCoup.m_pAutre.m_pPrec = pCoup.m_pPrec;
			
			// On met l'ancien premier coup en variante
			pCoup.m_pAutre = pCoup.Position.Move;
			pCoup.m_pPrec = null;

			// On donne la priorité au coup actuel
			pCoup.Position.Move = pCoup;
            
			// On met à jour les relations tout çà.
			pCoup.m_pAutre.m_pPrec = pCoup;
			pCoup.UpdateProf(pCoup.Prof - 1);
		}

		public bool Echec
		{
			get {return m_bEchec;}
			set {m_bEchec = value;}
		}

		public TypePiece Promo
		{
			get {return m_promo;}
		}
		/// <summary>
		/// Acts only for a pawn reaching row 7 as White or row 0 as Black: the piece comes from
		/// bPiece, else the callback, else a queen, and is placed on the target square of the
		/// resulting position. Any other move keeps m_promo at Vide.
		/// </summary>
		public void VerifPromotion(TypePiece bPiece , object pUserData)
		{
			TypePiece  ePiece;

			Piece	piece = m_pPos.GetPiece(m_nDepart);
			ePiece		= piece.Type;
			CouleurPiece eCouleur = m_pPos.GetPiece(m_nDepart).Couleur;
			if (ePiece == TypePiece.Pion)
			{
				Piece pc;
				if ((eCouleur == CouleurPiece.Blanc) && (Position.GetLig(m_nArrivee) == 7))
				{
					if (bPiece == TypePiece.Vide)
					{
						if (ChoosePromotionPiece != null) 
							m_promo = ChoosePromotionPiece(pUserData);
						else
							m_promo = TypePiece.Dame;
					}
					else
						m_promo = bPiece;

					pc = new Piece(m_promo , CouleurPiece.Blanc);
					m_pResult.SetPiece(m_nArrivee , pc);
				}
				else if ((eCouleur == CouleurPiece.Noir) && (Position.GetLig(m_nArrivee) == 0))
				{
					if (bPiece == TypePiece.Vide)
					{
						if (ChoosePromotionPiece != null) 
							m_promo = ChoosePromotionPiece(pUserData);
						else
							m_promo = TypePiece.Dame;					
					}
					else 
						m_promo = bPiece;

					pc = new Piece(m_promo , CouleurPiece.Noir);
					
					m_pResult.SetPiece(m_nArrivee , pc);
				}
			}
		}

		public void VerifPromotion(TypePiece bPiece)
		{
			this.VerifPromotion(bPiece , null);
		}

		public void VerifPromotion()
		{
			this.VerifPromotion(TypePiece.Vide , null);
		}

		public int Nag
		{
			get{return m_nNag;}
			set{m_nNag = value;}
		}

		/// <summary>
		/// Turns an annotation symbol ("!", "?", "!!", "??", "!?", "?!") into its NAG number as
		/// text, the index in sNagLabels plus one; an unknown symbol gives "0".
		/// </summary>
		public static string TransformeNag(string sSymbole)
		{
			return (Array.IndexOf(sNagLabels , sSymbole) + 1).ToString();
		}

		#region Private Methods
		protected Move GetDerniereAlternative()
		{
			Move pRes = Suivant;
			Move pLast = this;
            
			while (pRes != null)
			{
				pLast = pRes;
				pRes = pRes.Suivant;
			}
			return pLast;
		}

		/// <summary>
		/// Follows the continuation to the last printed move; when a continuation has variations
		/// but no further move, those print after it, so the end lies in its last variation.
		/// </summary>
		protected Move GetDernier()
		{
			Move pCoup = m_pResult.Move;
			if (pCoup == null) return this;
			if (pCoup.Suivant == null) return pCoup.GetDernier();
            
			Move pAlt = pCoup.Resultante.Move;
			if (pAlt != null) return pCoup.GetDernier();

			return pCoup.GetDerniereAlternative().GetDernier();
		}

		/// <summary>
		/// The continuation keeps this depth; alternatives go one deeper than a main move and keep
		/// their depth along the chain.
		/// </summary>
		protected void UpdateProf(int nProf)
		{
			m_prof = nProf;
			if (m_pResult.Move != null) 
				m_pResult.Move.UpdateProf(m_prof);

			if (Suivant != null) 
				Suivant.UpdateProf(m_pPrec != null ? m_prof : m_prof +1);
		}

		#endregion

		#region Membres de Mouvement
		protected int			m_nDepart , m_nArrivee, m_nNumero;
		protected bool			m_bPrise;
		protected Piece			m_piece;
		protected int			m_case;
		protected int			m_roque;
		protected int			m_prof;
		protected TypePiece		m_promo;
		protected bool			m_bEchec;
		protected string		m_sAmbig;
		protected int			m_nNag;

		//Il s'agit d'une liste chainée
		protected Move			m_pAutre, m_pPrec;
		
		protected Position	m_pPos, m_pResult;
		
		/// <summary>
		/// Index plus one is the NAG number, so "!" is 1 and "?!" is 6.
		/// </summary>
		private static readonly string[] sNagLabels = new string[]{"!" , "?" , "!!" , "??" , "!?" , "?!"};
		#endregion
	}
}
