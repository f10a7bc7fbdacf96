using System;
using System.Text;

namespace Torvovan.Chess
{
  /// <summary>
  /// Represents a position in a game.
  /// </summary>
  public class Position
  {
    /// <summary>
    /// Indicates that no square can be played en-passant.
    /// </summary>
    private const int PAS_EP = 255;

    /// <summary>
    /// Represents the chessboard.
    /// </summary>
    protected Piece[] m_ech;

    /// <summary>
    /// True if white king can roque.
    /// </summary>
    protected bool m_nPRBlanc;

    /// <summary>
    /// True if white queen can roque.
    /// </summary>
    protected bool m_nGRBlanc;

    /// <summary>
    /// True if black king can roque.
    /// </summary>
    protected bool m_nPRNoir;

    /// <summary>
    /// True if black queen can roque.
    /// </summary>
    protected bool m_nGRNoir;

    /// <summary>
    /// Square that can be played "en-passant."
    /// </summary>
    protected int m_ep;

    /// <summary>
    /// Used by <see cref="Verifie"/> method.
    /// </summary>
    protected int m_nCacheDepart;
    /// <summary>
    /// Used by <see cref="Verifie"/> method.
    /// </summary>
    protected int m_nCacheArrivee;
    /// <summary>
    /// Used by <see cref="Verifie"/> method.
    /// </summary>
    protected bool m_bCacheOK;

    /// <summary>
    /// Piece to move in the current position.
    /// </summary>
    protected CouleurPiece m_trait;

    /// <summary>
    /// Holds the value of the Numeric Annotation Glyph.
    /// </summary>
    protected int m_nNag;

    /// <summary>
    /// Number of plays since the beginning of the game. Does not count
    /// variations.
    /// </summary>
    protected int m_nNumCoup;

    /// <summary>
    /// Indicates that the position is the starting position for a game.
    /// </summary>
    protected bool m_bSetup;

    /// <summary>
    /// Comment attached to the position.
    /// </summary>
    protected string m_sComment;

    /// <summary>
    /// Move that led to current position.
    /// </summary>
    protected Move m_pCoupPrec;

    /// <summary>
    /// Available moves (including alternatives) from this position.
    /// </summary>
    protected Move m_pCoup;

    /// <summary>
    /// Returns the square number of the given column & line. 
    /// </summary>
    public static int GetCase(int nCol, int nLig)
    {
      // a1 = 0, h1 = 7, a8 = 56. For example, GetCase(4, 7) = 60, which is e8.
      return nCol + 8 * nLig;
    }

    /// <summary>
    /// Returns the column of the given square.
    /// </summary>
    public static int GetCol(int nCase)
    {
      return nCase % 8;
    }

    /// <summary>
    /// Returns the line of the given square.
    /// </summary>
    public static int GetLig(int nCase)
    {
      return nCase / 8;
    }

    /// <summary>
    /// Initializes to the initial position.
    /// </summary>
    public Position()
    {
      // Elements are changed in place through the array, for example m_ech[i].Vider(), so Piece
      // values live in the array itself. Copying the array copies the pieces.
      m_ech = new Piece[64];
      Reset();
    }

    /// <summary>
    /// Changes the column and line to the next square and returns the "old" square.
    /// </summary>
    /// <remarks>
    /// Used mainly by the <see cref="Position(string)"/> constructor.
    /// </remarks>
    protected int CaseSuivante(ref int lig, ref int col)
    {
      // Squares are numbered 0 = a1 up to 63 = h8. FEN lists ranks from 8 down to 1 and files from
      // a to h. The current square is returned first, then the position advances, dropping a line
      // after column h.
      int c = GetCase(col, lig);
      if (++col == 8)
      {
        col = 0;
        lig--;
      }
      return c;
    }

    /// <summary>
    /// Designated constructor.
    /// </summary>
    /// <remarks>Interprets the 
    /// <see href="http://en.wikipedia.org/wiki/Forsyth-Edwards_Notation">FEN (Forsyth-Edwards Notation)</see> 
    /// for description of the position.
    /// </remarks>
    /// <exception cref="Exception">
    /// Throws an exception if the string is improperly formed.
    /// </exception>
    /// <param name="FEN">
    /// String description of the position.
    /// </param>
    public Position(string FEN)
    {
      m_ech = new Piece[64];
      Reset();
      int lig = 7;
      int col = 0;
      // The castling rights are cleared because Reset set them all, and the castling field below
      // only turns rights on.
      this.m_nPRBlanc = this.m_nGRBlanc = this.m_nPRNoir = this.m_nGRNoir = false;
      int i;
      int pos = 0;
      int len = FEN.Length;
      char cSrch;

      //(1) placement (from white's perspective)
      while ((pos < len) && (cSrch = FEN[pos]) != ' ')
      {
        switch (cSrch)
        {
          // The slash needs no handling, because CaseSuivante already wraps to the next line after
          // eight squares.
          case '/':
            break;
          case '1':
          case '2':
          case '3':
          case '4':
          case '5':
          case '6':
          case '7':
          case '8':
            for (i = 0; i < cSrch - '0'; i++)
            {
              m_ech[CaseSuivante(ref lig, ref col)].Vider();
            }
            break;
          case 'P':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Pion, CouleurPiece.Blanc);
            break;
          case 'R':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Tour, CouleurPiece.Blanc);
            break;
          case 'N':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Cavalier, CouleurPiece.Blanc);
            break;
          case 'B':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Fou, CouleurPiece.Blanc);
            break;
          case 'Q':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Dame, CouleurPiece.Blanc);
            break;
          case 'K':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Roi, CouleurPiece.Blanc);
            break;
          case 'p':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Pion, CouleurPiece.Noir);
            break;
          case 'r':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Tour, CouleurPiece.Noir);
            break;
          case 'n':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Cavalier, CouleurPiece.Noir);
            break;
          case 'b':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Fou, CouleurPiece.Noir);
            break;
          case 'q':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Dame, CouleurPiece.Noir);
            break;
          case 'k':
            m_ech[CaseSuivante(ref lig, ref col)].Set(TypePiece.Roi, CouleurPiece.Noir);
            break;
        }
        pos++;
      }

      // Here pos is on the space after the placement field, so ++pos reads the side to move. Any
      // character other than 'w' means Black.
      cSrch = FEN[++pos];
      if (cSrch == 'w') { this.m_trait = CouleurPiece.Blanc; } else { m_trait = CouleurPiece.Noir; }
     
      // This skips the side-to-move letter and the space that follows it.
      pos += 2;

      while ((pos < len) && (cSrch = FEN[pos]) != ' ')
      {
        switch (cSrch)
        {
          case 'K':
            m_nPRBlanc = true;
            break;
          case 'Q':
            m_nGRBlanc = true;
            break;
          case 'k':
            m_nPRNoir = true;
            break;
          case 'q':
            m_nGRNoir = true;
            break;
          case '-':
            break;
          default:
            throw new Exception("FEN Format incorrect");
        }
        pos++;
      }

      cSrch = FEN[++pos];
      if (cSrch == '-')
      {
        this.m_ep = PAS_EP;
        // This moves past '-' and the space. After a square, pos advances by 3 to skip two
        // characters and a space.
        pos += 2;
      }
      else if (cSrch >= 'a' && cSrch <= 'h')
      {
        if (FEN[pos + 1] >= '1' && FEN[pos + 1] <= '8')
        {
          this.m_ep = GetCase(cSrch - 'a', FEN[pos + 1] - '1');
          pos += 3;
        }
        else
        {
          throw new Exception("FEN Format incorrect");
        }
      }
      
      // This skips the halfmove clock, which is not stored.
      while ((pos < len) && (cSrch = FEN[pos]) != ' ') { pos++; }

      pos++;
      this.m_nNumCoup = 0;
      for (i = pos; i < len; i++)
      {
        cSrch = FEN[i];
        // The full-move number is read until the first non-digit. If it is missing, NumCoup stays
        // 0 and then becomes -1 when White is to move.
        if (cSrch < '0' || cSrch > '9') { break; }
        this.m_nNumCoup = 10*this.m_nNumCoup + (cSrch - '0');
      }
      
      // FEN gives the number of the move about to be played. When White is to move, that move has
      // not started yet, so the stored value is one lower. "w ... 1" gives 0 and "b ... 1" gives
      // 1, which matches the getter.
      if (this.m_trait == CouleurPiece.Blanc)
      {
        this.m_nNumCoup--;
      }

      this.m_bSetup = true;
    } //end FEN constructor

    /// <summary>
    /// Returns the chessboard to the normal starting position.
    /// </summary>
    public void Reset()
    {
      int i = 0;
      for (; i < 64; i++)
      {
        m_ech[i].Vider();
      }
      m_ech[0].Set(TypePiece.Tour, CouleurPiece.Blanc);
      m_ech[1].Set(TypePiece.Cavalier, CouleurPiece.Blanc);
      m_ech[2].Set(TypePiece.Fou, CouleurPiece.Blanc);
      m_ech[3].Set(TypePiece.Dame, CouleurPiece.Blanc);
      m_ech[4].Set(TypePiece.Roi, CouleurPiece.Blanc);
      m_ech[5].Set(TypePiece.Fou, CouleurPiece.Blanc);
      m_ech[6].Set(TypePiece.Cavalier, CouleurPiece.Blanc);
      m_ech[7].Set(TypePiece.Tour, CouleurPiece.Blanc);
      m_ech[56].Set(TypePiece.Tour, CouleurPiece.Noir);
      m_ech[57].Set(TypePiece.Cavalier, CouleurPiece.Noir);
      m_ech[58].Set(TypePiece.Fou, CouleurPiece.Noir);
      m_ech[59].Set(TypePiece.Dame, CouleurPiece.Noir);
      m_ech[60].Set(TypePiece.Roi, CouleurPiece.Noir);
      m_ech[61].Set(TypePiece.Fou, CouleurPiece.Noir);
      m_ech[62].Set(TypePiece.Cavalier, CouleurPiece.Noir);
      m_ech[63].Set(TypePiece.Tour, CouleurPiece.Noir);
      i = 8;
      for (; i < 16; i++)
      {
        m_ech[i].Set(TypePiece.Pion, CouleurPiece.Blanc);
        m_ech[63 - i].Set(TypePiece.Pion, CouleurPiece.Noir);
      }
      m_nPRBlanc = this.m_nGRBlanc = this.m_nPRNoir = this.m_nGRNoir = true;
      this.m_ep = PAS_EP;
      this.m_nCacheDepart = this.m_nCacheArrivee = PAS_EP;
      this.m_bCacheOK = false;
      this.m_trait = CouleurPiece.Blanc;
      this.m_nNag = 0;
      this.m_nNumCoup = 0;
      this.m_bSetup = false;
      this.m_pCoup = null;
      this.m_pCoupPrec = null;
      this.m_sComment = null;
    }

    /// <summary>
    /// Copies a position from another.
    /// </summary>
    /// <param name="pAutre">
    /// Position to copy from.
    /// </param>
    public void Recopier(Position pAutre)
    {
      for (int i = 0; i < 64; i++)
      {
        // Assigning the array elements copies each square's piece. The game-tree links are dropped
        // and the copy is marked as a setup position.
        this.m_ech[i] = pAutre.m_ech[i];
      }
      this.m_nPRBlanc = pAutre.m_nPRBlanc;
      this.m_nGRBlanc = pAutre.m_nGRBlanc;
      this.m_nPRNoir = pAutre.m_nPRNoir;
      this.m_nGRNoir = pAutre.m_nGRNoir;
      this.m_ep = pAutre.m_ep;
      this.m_nCacheDepart = pAutre.m_nCacheDepart;
      this.m_nCacheArrivee = pAutre.m_nCacheArrivee;
      this.m_bCacheOK = pAutre.m_bCacheOK;
      this.m_trait = pAutre.m_trait;
      this.m_nNag = pAutre.m_nNag;
      this.m_nNumCoup = pAutre.m_nNumCoup;

      this.m_bSetup = true;
      this.m_pCoup = null;
      this.m_pCoupPrec = null;
      this.m_sComment = null;
    }

    /// <summary>
    /// Empties the chessboard.
    /// </summary>
    public void Efface()
    {
      for (int i = 0; i < 64; i++)
      {
        m_ech[i].Vider();
      }
    }

    /// <summary>
    /// Puts down a single piece, unchecked for valid game position.
    /// </summary>
    /// <param name="nCase">
    /// Square to receive the piece.
    /// </param>
    /// <param name="nPiece">
    /// Piece to be placed.
    /// </param>
    public void SetPiece(int nCase, Piece nPiece)
    {
      m_ech[nCase] = nPiece;
    }

    /// <summary>
    /// Set's certain flags on the position, usually during the decoding of FEN or
    /// similar string.
    /// </summary>
    /// <param name="PRBlanc">
    /// White can castle kingside.
    /// </param>
    /// <param name="GRBlanc">
    /// White can castle queenside.
    /// </param>
    /// <param name="PRNoir">
    /// Black can castle kingside.
    /// </param>
    /// <param name="GRNoir">
    /// Black can castle queenside.
    /// </param>
    /// <param name="ep">
    /// Square that is on the "en-passant" column.
    /// </param>
    public void SetInfo(bool PRBlanc, bool GRBlanc, bool PRNoir, bool GRNoir, int ep)
    {
      m_nPRNoir = PRNoir;
      m_nPRBlanc = PRBlanc;
      m_nGRBlanc = GRBlanc;
      m_nGRNoir = GRNoir;
      m_ep = ep;
    }

    /// <summary>
    /// Whose move is it?
    /// </summary>
    public CouleurPiece Trait
    {
      get { return m_trait; }
      set { m_trait = value; }
   }

    /// <summary>
    /// Returns the piece on the chosen square.
    /// </summary>
    /// <param name="nCase">Square to read.</param>
    public Piece GetPiece(int nCase)
    {
      return m_ech[nCase];
    }

    public Piece GetPiece(int nCol, int nLig)
    {
      return m_ech[nCol + 8*nLig];
    }

    /// <summary>
    /// Returns true if white can still castle Kingside.
    /// </summary>
    public bool PRBlanc
    {
      get { return this.m_nPRBlanc; }
      set { m_nPRBlanc = value; }
    }

    /// <summary>
    /// Returns true if white can still castle Queenside.
    /// </summary>
    public bool GRBlanc
    {
      get { return m_nGRBlanc; }
      set { m_nGRBlanc = value; }
    }

    /// <summary>
    /// Returns true if black can still castle Kingside.
    /// </summary>
    public bool PRNoir
    {
      get { return this.m_nPRNoir; }
      set { m_nPRNoir = value; }
    }

    /// <summary>
    /// Returns true if black can still castle Queenside.
    /// </summary>
    public bool GRNoir
    {
      get { return this.m_nGRNoir; }
      set { m_nGRNoir = value; }
    }

    /// <summary>
    /// Returns the "en-passant" square. This is the square that a pawn can move
    /// to, and thereby capture en-passant.
    /// </summary>
    public int EP
    {
      get { return m_ep; }
    }

    /// <summary>
    /// Verifies that a move to be legal. Sets an internal flag for use by <see cref="Joue(int, int, Move, TypePiece, object)"/> method and
    /// others. Determines whether the move is a promotion situation.
    /// </summary>
    /// <param name="nDepart">
    /// Square to start from.
    /// </param>
    /// <param name="nArrivee">
    /// Square to go to.
    /// </param>
    /// <param name="pbPromo">
    /// Returns true if this should be a promotion position when played (but does not play it).
    /// </param>
    public bool Verifie(int nDepart, int nArrivee, out bool pbPromo)
    {
      m_nCacheDepart = nDepart;
      m_nCacheArrivee = nArrivee;
      // An empty start square moves nothing and is refused like a capture of one's own piece.
      if (m_ech[nDepart].Vide || (!m_ech[nArrivee].Vide && (m_ech[nDepart].Couleur == m_ech[nArrivee].Couleur)))
      {
        this.m_bCacheOK = false;
      }
      else
      {
        if ((this.EP == nArrivee) && (m_ech[nDepart].Type == TypePiece.Pion))
        {
          // En passant: the target square is empty, so a pawn of the opposite colour is put there
          // for the test, because the pawn rule in PeutAller accepts a diagonal step only onto an
          // occupied square. The square is emptied again right after, so the board is left as it
          // was.
          m_ech[nArrivee].Set(TypePiece.Pion, (CouleurPiece)(CouleurPiece.Noir - m_ech[nDepart].Couleur));
          this.m_bCacheOK = PeutAller(nDepart, nArrivee);
          m_ech[nArrivee].Vider();
        }
        else if ((nDepart == 4) && m_ech[nDepart].Est(TypePiece.Roi, CouleurPiece.Blanc))
        {
          if ((nArrivee == 6) && m_ech[5].Vide && m_ech[6].Vide && m_nPRBlanc)
          {
            // The king must not be in check now, and the square it passes over must not be
            // attacked. The arrival square is covered by the trial position further down.
            if (EstEchec(CouleurPiece.Blanc) || EstEchec(CouleurPiece.Blanc, 5))
              m_bCacheOK = false;
            else
              m_bCacheOK = true;
          }
          else if ((nArrivee == 2) && m_ech[1].Vide && m_ech[2].Vide && m_ech[3].Vide && m_nGRBlanc)
          {
            // Long castling needs b1, c1 and d1 empty, but only d1, the square the king passes
            // over, is tested for attack here.
            if (EstEchec(CouleurPiece.Blanc) || EstEchec(CouleurPiece.Blanc, 3))
              m_bCacheOK = false;
            else
              m_bCacheOK = true;
          }
          else
          {
            m_bCacheOK = PeutAller(nDepart, nArrivee);
          }
        }
        else if ((nDepart == 60) && m_ech[nDepart].Est(TypePiece.Roi, CouleurPiece.Noir))
        {
          if ((nArrivee == 62) && m_ech[61].Vide && m_ech[62].Vide && m_nPRNoir)
          {
            if (EstEchec(CouleurPiece.Noir) || EstEchec(CouleurPiece.Noir, 61))
              m_bCacheOK = false;
            else
              m_bCacheOK = true;
          }
          else if ((nArrivee == 58) && m_ech[57].Vide && m_ech[58].Vide && m_ech[59].Vide && m_nGRNoir)
          {
            if (EstEchec(CouleurPiece.Noir) || EstEchec(CouleurPiece.Noir, 59))
              m_bCacheOK = false;
            else
              m_bCacheOK = true;
          }
          else
          {
            m_bCacheOK = PeutAller(nDepart, nArrivee);
          }
        }
        else
        {
          m_bCacheOK = PeutAller(nDepart, nArrivee);
        }
      }

      if (this.m_bCacheOK)
      {
        // The move is not legal if it leaves the mover's own king in check.
        Position c = new Position(this, nDepart, nArrivee);
        if (c.EstEchec(m_ech[nDepart].Couleur))
        {
          this.m_bCacheOK = false;
        }
        c.PrecMove.Delete();
      }

      if (m_ech[nDepart].Est(TypePiece.Pion, CouleurPiece.Blanc))
        pbPromo = (GetLig(nArrivee) == 7);
      else if (m_ech[nDepart].Est(TypePiece.Pion, CouleurPiece.Noir))
        pbPromo = (GetLig(nArrivee) == 0);
      else
        pbPromo = false;

      return m_bCacheOK;
    }

    /// <summary>
    /// Plays a move.
    /// </summary>
    /// <remarks>
    /// Plays a move and manages memory around the chess tree.
    /// </remarks>
    /// <param name="nDepart">
    /// Starting square.
    /// </param>
    /// <param name="nArrivee">
    /// Square to go to.
    /// </param>
    /// <param name="pOld">
    /// Existing move to be replaced, or null.
    /// </param>
    /// <param name="bPromotion">
    /// Appropriate piece in the event of a promotion.
    /// </param>
    /// <param name="pUserData">
    /// User data passed on to the promotion check.
    /// </param>
    /// <returns></returns>
    public Position Joue(int nDepart, int nArrivee, Move pOld, TypePiece bPromotion, object pUserData)
    {
      if (nDepart < 0 || nDepart > 63 || nArrivee < 0 || nArrivee > 63) { return null; }

      bool bPromo;

      // The Verifie result is reused when the squares match the last check. This is only valid if
      // the board has not changed since then; Reset and the move-making constructor set the cached
      // squares to PAS_EP, which forces a fresh check.
      if (nDepart != m_nCacheDepart || nArrivee != m_nCacheArrivee)
      {
        this.Verifie(nDepart, nArrivee, out bPromo);
      }
      if (!m_bCacheOK) { return null; }

      Position pNew = new Position(this, nDepart, nArrivee);
      // Moving the king or a rook from its starting square, or capturing a rook on it, removes the
      // matching castling rights in the new position only.
      foreach (int nCase in new int[] { nDepart, nArrivee })
      switch (nCase)
      {
        case 4:
          pNew.m_nPRBlanc = false;
          pNew.m_nGRBlanc = false;
          break;
        case 0:
          pNew.m_nGRBlanc = false;
          break;
        case 7:
          pNew.m_nPRBlanc = false;
          break;
        case 56:
          pNew.m_nGRNoir = false;
          break;
        case 60:
          pNew.m_nPRNoir = false;
          pNew.m_nGRNoir = false;
          break;
        case 63:
          pNew.m_nPRNoir = false;
          break;
      }

      Move pCoup = pNew.PrecMove;
      // The first move from this position becomes the head of the move list. A replacement takes
      // the depth of the move it replaces. Any other move is added as an alternative at this
      // position's depth.
      if (m_pCoup == null)
      {
        m_pCoup = pCoup;
        m_pCoup.Prof = this.Prof;
      }
      else if (pOld != null)
      {
        pCoup.Prof = pOld.Prof;
        if (pCoup.RemplaceChaine(pOld))
        {
          this.m_pCoup = pCoup;
        }
      }
      else
      {
        m_pCoup.AddAlternative(pCoup, this.Prof);
      }

      pCoup.VerifPromotion(bPromotion, pUserData);
      // The new position's side to move is the opponent, so this records whether the move gives
      // check.
      pCoup.Echec = pNew.EstEchec((CouleurPiece)(CouleurPiece.Noir - m_trait));
      return pNew;
    }

    /// <summary>
    /// Overloaded, to give the option of skipping the last two parameters.
    /// </summary>
    public Position Joue(int nDepart, int nArrivee, Move pReplace, TypePiece bPromotion)
    {
      return Joue(nDepart, nArrivee, pReplace, bPromotion, null);
    }

    /// <summary>
    /// Overloaded, to give the option of skipping the last three parameters.
    /// </summary>
    public Position Joue(int nDepart, int nArrivee, Move pReplace)
    {
      return Joue(nDepart, nArrivee, pReplace, TypePiece.Vide, null);
    }

    /// <summary>
    /// Plays a move given in Standard Algebraic Notation. 
    /// </summary>
    /// <param name="sLabel">
    /// String representing a move in Standard Algebraic Notation (SAN).
    /// </param>
    /// <param name="bAjoute">
    /// Unused.
    /// </param>
    /// <returns></returns>
    public Position Joue(string sLabel, bool bAjoute)
    {
      int nDepart, nArrivee;
      TypePiece bPromotion = TypePiece.Vide;

      if (sLabel.StartsWith("O-O-O") || sLabel.StartsWith("0-0-0"))
      {
        // Long roque (white)
        if (m_trait == CouleurPiece.Blanc) { nDepart = 4; nArrivee = 2; }
        // Long roque (black)
        else { nDepart = 60; nArrivee = 58; }
      }
      else if (sLabel.StartsWith("O-O") || sLabel.StartsWith("0-0"))
      {
        // Short roque (white)
        if (m_trait == CouleurPiece.Blanc) { nDepart = 4; nArrivee = 6; }
        // Short roque (black)
        else { nDepart = 60; nArrivee = 62; }
      }
      // If next string starts with a pawn move:
      else if (sLabel[0] >= 'a' && sLabel[0] <= 'h')
      {
        int col, lig, offset;
        // a capture:
        if (sLabel[1] == 'x')
        {
          col = sLabel[2] - 'a'; lig = sLabel[3] - '1'; offset = 4;
          // For a capture, the start is on the named file one line behind the arrival square from
          // the mover's side. For example, White "exd5" gives start 4 + 8*3 = 28, which is e4.
          if (m_trait == CouleurPiece.Blanc) { nDepart = GetCase(sLabel[0] - 'a', lig - 1); }
          else { nDepart = GetCase(sLabel[0] - 'a', lig + 1); }
          nArrivee = GetCase(col, lig);
        }
        // not a capture:
        else if (sLabel[1] >= 'a' && sLabel[1] <= 'h')
        {
          col = sLabel[1] - 'a'; lig = sLabel[2] - '1'; offset = 3;
          if (m_trait == CouleurPiece.Blanc) { nDepart = GetCase(sLabel[0] - 'a', lig - 1); }
          else { nDepart = GetCase(sLabel[0] - 'a', lig + 1); }
          nArrivee = GetCase(col, lig);
        }
        // advance 2 squares
        else
        {
          col = sLabel[0] - 'a'; lig = sLabel[1] - '1'; offset = 2;
          if (m_trait == CouleurPiece.Blanc)
          {
            // A pawn reaching line 3 (4th rank) starts from line 1 when the square just behind it
            // is empty. Otherwise it is a one-square step. Black mirrors this with lines 4 and 6.
            if (lig == 3 && m_ech[GetCase(col, lig - 1)].Vide) { nDepart = GetCase(col, lig - 2); }
            else { nDepart = GetCase(col, lig - 1); }
          }
          else
          {
            if (lig == 4 && m_ech[GetCase(col, lig + 1)].Vide) { nDepart = GetCase(col, lig + 2); }
            else { nDepart = GetCase(col, lig + 1); }
          }
          nArrivee = GetCase(col, lig);
        }

        // A pawn reaching the last line needs a promotion letter, either after '=' or directly.
        // Any other letter, or none, rejects the move with null.
        if ((lig == 7  && m_trait == CouleurPiece.Blanc) || (lig == 0 && m_trait == CouleurPiece.Noir))
        {
          if (sLabel.Length <= offset || (sLabel[offset] == '=' && sLabel.Length <= offset + 1)) return null;
          // promotion
          if (sLabel[offset] == '=')
          {
            char ch = sLabel[offset + 1];
            switch (ch)
            {
              case 'Q':
                bPromotion = TypePiece.Dame;
                break;
              case 'N':
                bPromotion = TypePiece.Cavalier;
                break;
              case 'B':
                bPromotion = TypePiece.Fou;
                break;
              case 'R':
                bPromotion = TypePiece.Tour;
                break;
              default:
                return null;
            }
          }
          else
          {
            char chSrch = sLabel[offset];
            switch (chSrch)
            {
              case 'Q':
                bPromotion = TypePiece.Dame;
                break;
              case 'N':
                bPromotion = TypePiece.Cavalier;
                break;
              case 'B':
                bPromotion = TypePiece.Fou;
                break;
              case 'R':
                bPromotion = TypePiece.Tour;
                break;
              default:
                return null;
            }
          }
        }
      }
      else
      {
        Piece nPiece;
        switch (sLabel[0])
        {
          case 'R':
            nPiece = new Piece(TypePiece.Tour, m_trait);
            break;
          case 'N':
            nPiece = new Piece(TypePiece.Cavalier, m_trait);
            break;
          case 'B':
            nPiece = new Piece(TypePiece.Fou, m_trait);
            break;
          case 'Q':
            nPiece = new Piece(TypePiece.Dame, m_trait);
            break;
          case 'K':
          // An unrecognised leading letter is treated as a king move.
          default:
            nPiece = new Piece(TypePiece.Roi, m_trait);
            break;
        }
        int i = 1;
        // The value 10 marks a file or rank hint that is not given. PAS_EP marks an arrival square
        // that has not been read yet.
        int nPartCol = 10, nPartLig = 10;
        nArrivee = PAS_EP;
        if (sLabel[i] >= 'a' && sLabel[i] <= 'h')
        {
          if (sLabel[i + 1] >= '1' && sLabel[i + 1] <= '8')
          {
            nArrivee = GetCase(sLabel[i] - 'a', sLabel[i + 1] - '1');
            // A second square after this one ("Qa1b2", "Qa1xb2") makes it the start square.
            int k = (sLabel.Length > i + 2 && sLabel[i + 2] == 'x') ? i + 3 : i + 2;
            if (sLabel.Length > k + 1 && sLabel[k] >= 'a' && sLabel[k] <= 'h' && sLabel[k + 1] >= '1' && sLabel[k + 1] <= '8')
            {
              nPartCol = sLabel[i] - 'a';
              nPartLig = sLabel[i + 1] - '1';
              nArrivee = GetCase(sLabel[k] - 'a', sLabel[k + 1] - '1');
            }
          }
          else
          {
            nPartCol = sLabel[i] - 'a';
            i++;
          }
        }

        if (nArrivee == PAS_EP)
        {
          if (sLabel[i] >= '1' && sLabel[i] <= '8')
          {
            nPartLig = sLabel[i] - '1';
            i++;
          }

          if (sLabel[i] == 'x') i++;
          nArrivee = GetCase(sLabel[i] - 'a', sLabel[i + 1] - '1');
        }

        // When both file and rank hints are given, they name the start square directly and no
        // search is done.
        if ((nPartCol != 10) && (nPartLig != 10))
        {
          nDepart = GetCase(nPartCol, nPartLig);
        }
        else
        {
          // Up to 10 candidate pieces are collected. The first one that matches every hint given
          // and can play the move is chosen, and null is returned if none matches.
          int[] pos = new int[10];
          int n, j;

          QuellesPieces(nPiece, PAS_EP, nArrivee, pos, out n);

          if (n == 0) return null;
          if (n == 1) nDepart = pos[0];
          else
          {
            nDepart = PAS_EP;
            for (j = 0; j < n; j++)
            {
              if (nPartCol == 10 || nPartCol == GetCol(pos[j]))
              {
                if ((nPartLig == 10 || nPartLig == GetLig(pos[j])) && Verifie(pos[j], nArrivee, out bool bPromo))
                {
                  nDepart = pos[j];
                  break;
                }
              }
            }
            if (nDepart == PAS_EP) return null;
          }
        }
      }

      // A matching existing branch is reused, so playing the same move twice does not add a
      // duplicate variation.
      Position pResult = this.Recherche(nDepart, nArrivee, bPromotion);
      if (pResult != null) return pResult;

      return Joue(nDepart, nArrivee, null, bPromotion);
    }

    /// <summary>
    /// Searches existing alternative branches to see if they match the
    /// move being requested; complements <see cref="Joue(int, int, Move, TypePiece, object)"/>.
    /// </summary>
    /// <param name="nDepart">
    /// Starting square.
    /// </param>
    /// <param name="nArrivee">
    /// End square.
    /// </param>
    /// <param name="bPromotion">
    /// Appropriate piece to promote to in event of a promotion.
    /// </param>
    /// <returns></returns>
    public Position Recherche(int nDepart, int nArrivee, TypePiece bPromotion)
    {
      // This walks the chain of alternatives from the first move. Promo must also match, so
      // promotions to different pieces stay separate branches.
      for (Move pCoup = m_pCoup; pCoup != null; pCoup = pCoup.Suivant)
      {
        if ((pCoup.Depart == nDepart) && (pCoup.Arrivee == nArrivee) && (pCoup.Promo == bPromotion))
        {
          return pCoup.Resultante;
        }
      }
      return null;
    }

    private Position Recherche(int nDepart, int nArrivee)
    {
      return Recherche(nDepart, nArrivee, TypePiece.Vide);
    }

    private Position Precedente
    {
      get { return (m_pCoupPrec == null)? null : m_pCoupPrec.Position; }
    }

    /// <summary>
    /// Returns the move that led to this position, or
    /// null if the position is the initial game position.
    /// </summary>
    public Move PrecMove
    {
      get { return m_pCoupPrec; }
    }

    /// <summary>
    /// Returns true if this is the position the game started with.
    /// </summary>
    public bool Initiale
    {
      get { return (m_pCoupPrec == null); }
    }

    /// <summary>
    /// Planned or available moves from this position, including variations.
    /// </summary>
    public Move Move
  {
      get { return m_pCoup; }
      set { m_pCoup = value; }
  }

    /// <summary>
    /// Removes all moves from this position.
    /// </summary>
    public void ResetCoup()
    {
      this.m_pCoup = null;
    }

    public int NumCoup
    {
      get { return m_nNumCoup; }
      set { m_nNumCoup = value; }
  }

    /// <summary>
    /// Returns the depth in the tree that has been reached at this position.
    /// </summary>
    /// <remarks>
    /// Returns the depth of the move that led to this position, or 0 for the initial position.
    /// </remarks>
    public int Prof
    {
      get { return (m_pCoupPrec == null) ? 0 : m_pCoupPrec.Prof; }
    }

    /// <summary>
    /// Determines whether one's opponent can capture the King.
    /// </summary>
    public bool EstEchec(CouleurPiece coulRoi, int nCase)
    {
      // When -1 is passed, the king is searched for. With no king of that colour, the answer is
      // "not in check". With another square, the test is whether any opposing piece can reach that
      // square. An empty square holds a piece of coulRoi for the test, as in Verifie's en passant
      // branch, because PeutAller lets a pawn step diagonally only onto an occupied square.
      if (nCase == -1)  //locate the king
      {
        nCase = 0;
        while ((nCase < 64) && !m_ech[nCase].Est(TypePiece.Roi, coulRoi)) nCase++;
        if (nCase == 64) return false;
      }

      bool bVide = m_ech[nCase].Vide, bEchec = false;
      if (bVide) m_ech[nCase].Set(TypePiece.Pion, coulRoi);
      for (int i = 0; i < 64 && !bEchec; i++)
      {
        bEchec = !m_ech[i].Vide && (m_ech[i].Couleur != coulRoi) && PeutAller(i, nCase);
      }
      if (bVide) m_ech[nCase].Vider();
      return bEchec;
    }

    /// <summary>
    /// Overload supplying -1 as default nCase.
    /// </summary>
    public bool EstEchec(CouleurPiece coulRoi)
    {
      return EstEchec(coulRoi, -1);
    }

    /// <summary>
    /// Returns the squares containing certain types of pieces.
    /// </summary>
    public void QuellesPieces(Piece nPiece, int nDepart, int nArrivee, int[] pos, out int pn)
    {
      // An empty nPiece means "the same kind as the piece on nDepart". nDepart itself is never
      // counted. Passing PAS_EP excludes no square. pos must be large enough for every match.
      if (nPiece.Vide) nPiece = m_ech[nDepart];
      pn = 0;
      for (int i = 0; i < 64; i++)
      {
        if ((i != nDepart) && (m_ech[i].Est(nPiece)) && PeutAller(i, nArrivee))
        {
          pos[pn++] = i;
        }
      }
    }

    /// <summary>
    /// Numeric Annotation Glyph of the position.
    /// </summary>
    public int Nag
    {
      get { return m_nNag; }
      set { m_nNag = value; }
   }

    /// <summary>
    /// Comment attached to the position. 
    /// </summary>
    public string Commentaire
    {
      get { return m_sComment; }
      set { m_sComment = value; }
  }

    /// <summary>
    /// Used to determine whether this position is the one the game starts with.
    /// </summary>
    public bool Setup
    {
      get { return m_bSetup; }
      set { m_bSetup = value; }
  }

    /// <summary>
    /// Returns a word about this position in Forsyth-Edwards Notation.
    /// </summary>
    public string FEN
    {
      get
      {
        StringBuilder builFEN = new StringBuilder();
        int nVides = 0;
        int lig, col, pos, i;
        for (lig = 7; lig >= 0; lig--)
        {
          for (col = 0; col < 8; col++)
          {
            pos = GetCase(col, lig);

            if (m_ech[pos].Vide)
            {
              nVides++;
              continue;
            }
            else if (nVides > 0)
            {
              builFEN.Append((char)('0' + nVides));
              nVides = 0;
            }

            // This requires TypePiece to number Pion through Roi as 1 to 6, in the order of this
            // string. Black pieces are offset by 6 into the lower-case half.
            i = (int)m_ech[pos].Type +
                (m_ech[pos].Est(CouleurPiece.Blanc) ? 0 : 6) - 1;
            builFEN.Append("PRNBQKprnbqk"[i]);
          }
          if (nVides > 0)
          {
            builFEN.Append((char)('0' + nVides));
            nVides = 0;
          }
          if (lig > 0) builFEN.Append('/');
        }

        builFEN.Append(' ');
        builFEN.Append((m_trait == CouleurPiece.Blanc) ? 'w' : 'b');
        builFEN.Append(' ');
        bool found = false;

        if (m_nPRBlanc) { builFEN.Append('K'); found = true; }
        if (m_nGRBlanc) { builFEN.Append('Q'); found = true; }
        if (m_nPRNoir) { builFEN.Append('k'); found = true; }
        if (m_nGRNoir) { builFEN.Append('q'); found = true; }

        if (!found) { builFEN.Append('-'); }
        builFEN.Append(' ');
        
        if (m_ep != PAS_EP)
        {
          builFEN.Append((char)('a' + GetCol(m_ep)));
          builFEN.Append((char)('1' + GetLig(m_ep)));
        }
        else { builFEN.Append('-'); }
        builFEN.Append(' ');
        
        // The halfmove clock is always written as 0, because no halfmove count is kept.
        builFEN.Append('0'); //move 50
        builFEN.Append(' ');
        
        // This undoes the constructor's adjustment: the FEN number is the stored value plus one
        // when White is to move.
        builFEN.Append((m_trait == CouleurPiece.Blanc) ? m_nNumCoup + 1 : m_nNumCoup);
        return builFEN.ToString();
      }
    }

    /// <summary>
    /// Used by the general Joue() method. Constructs the position that results
    /// from playing the given move from the original position.
    /// </summary>
    protected Position(Position pOrig, int depart, int arrivee)
    {
      m_ech = new Piece[64];
      int i;
      for (i = 0; i < 64; i++)
      {
        m_ech[i] = pOrig.m_ech[i];
      }
      m_nPRBlanc = pOrig.m_nPRBlanc;
      m_nGRBlanc = pOrig.m_nGRBlanc;
      m_nPRNoir = pOrig.m_nPRNoir;
      m_nGRNoir = pOrig.m_nGRNoir;
      // The new position has no en passant square unless a two-square pawn advance below sets one,
      // and its Verifie cache starts out invalid.
      m_ep = PAS_EP;
      m_nCacheDepart = m_nCacheArrivee = PAS_EP;
      m_bCacheOK = false;
      m_trait = (CouleurPiece)(CouleurPiece.Noir - pOrig.m_trait);
      m_nNag = 0;
      
      // NumCoup goes up when White has just moved, so it holds the number of the last full move
      // started. After 1.e4 it is 1, and it stays 1 after Black replies.
      if (m_trait == CouleurPiece.Noir) m_nNumCoup = pOrig.NumCoup + 1;
      else m_nNumCoup = pOrig.NumCoup;

      m_bSetup = false;
      m_sComment = null;
      m_pCoupPrec = m_pCoup = null;
      m_pCoupPrec = new Move(pOrig, this, depart, arrivee, m_nNumCoup);

      Piece n = m_ech[arrivee];
      int nCasePrise;
      if (!n.Vide)   //normal capture
      {
        m_pCoupPrec.SetPrise(n, PAS_EP);
      }
      else if ((pOrig.GetPiece(depart).Type == TypePiece.Pion) &&
          (pOrig.EP == arrivee))  //en-passant capture
      {
        // The captured pawn stands on the arrival column and the start line, not on the square
        // stored in EP; it is recorded from there and that square is emptied.
        nCasePrise = GetCase(GetCol(arrivee), GetLig(depart));
        m_pCoupPrec.SetPrise(m_ech[nCasePrise], nCasePrise);
        m_ech[nCasePrise].Vider();
      }
      else if (m_ech[depart].Est(TypePiece.Roi, CouleurPiece.Blanc)) //maybe roque (white)
      {
        if (depart == 4 && arrivee == 6) //short roque
        {
          m_ech[5] = m_ech[7];
          m_ech[7].Vider();
          m_pCoupPrec.Roque = Constantes.PETIT_ROQUE;
        }
        else if (depart == 4 && arrivee == 2) //long roque
        {
          m_ech[3] = m_ech[0];
          m_ech[0].Vider();
          m_pCoupPrec.Roque = Constantes.GRAND_ROQUE;
        }
      }
      else if (m_ech[depart].Est(TypePiece.Roi, CouleurPiece.Noir)) //maybe roque (black)
      {
        if (depart == 60 && arrivee == 62) //short roque
        {
          m_ech[61] = m_ech[63];
          m_ech[63].Vider();
          m_pCoupPrec.Roque = Constantes.PETIT_ROQUE;
        }
        else if (depart == 60 && arrivee == 58) //long roque
        {
          m_ech[59] = m_ech[56];
          m_ech[56].Vider();
          m_pCoupPrec.Roque = Constantes.GRAND_ROQUE;
        }
      }
      else if (m_ech[depart].Est(TypePiece.Pion, CouleurPiece.Blanc) &&
          (GetLig(depart) == 1) && (GetLig(arrivee) == 3))
      {
        // After a two-square pawn advance, EP is the square that was passed over. For example, e2
        // (12) to e4 (28) gives EP = GetCase(4, 2) = 20 (e3).
        m_ep = GetCase(GetCol(depart), 2);
      }
      else if (m_ech[depart].Est(TypePiece.Pion, CouleurPiece.Noir) &&
          (GetLig(depart) == 6) && (GetLig(arrivee) == 4))
      {
        m_ep = GetCase(GetCol(depart), 5);
      }

      // Move leading to new position
      m_ech[arrivee] = m_ech[depart]; //do the move, unchecked implicitly for position
      m_ech[depart].Vider();
    }

    /// <summary>
    /// Determines whether the piece on the start square can move to the end square.
    /// </summary>
    protected bool PeutAller(int nDepart, int nArrivee)
    {
      // This checks only how the piece moves and that the path is empty. Capturing one's own
      // piece, check, castling and en passant are handled by the callers.
      int col = nDepart % 8,
          lig = nDepart / 8,
          colF = nArrivee % 8,
          ligF = nArrivee / 8;

      TypePiece pTypeSrc = m_ech[nDepart].Type;
      CouleurPiece nCoul = m_ech[nDepart].Couleur;

      int coldif = colF - col;
      if (coldif < 0) coldif = -coldif;
      int ligdif = ligF - lig;
      if (ligdif < 0) ligdif = -ligdif;
      short nDelta;

      switch (pTypeSrc)
      {
        case TypePiece.Pion:
          // A diagonal pawn step is allowed only onto an occupied square and one line forward, +1
          // for White and -1 for Black.
          if (coldif == 1)
          {
            if (m_ech[nArrivee].Vide)
            {
              return false;
            }
            else
            {
              return ((ligF - lig) == ((nCoul == CouleurPiece.Blanc) ? 1 : -1));
            }
          }
          else if (coldif == 0)
          {
            if (!m_ech[nArrivee].Vide)
            {
              return false;
            }
            else if (nCoul == CouleurPiece.Blanc)
            {
              if (lig == 1)
              {
                // From its starting line a pawn may go one or two lines; for two lines the square
                // passed over must be empty too.
                return (ligF == 3 && m_ech[nDepart + 8].Vide) || (ligF == 2);
              }
              else
              {
                return (ligF - lig == 1);
              }
            }
            else
            {
              if (lig == 6)
              {
                return (ligF == 4 && m_ech[nDepart - 8].Vide) || (ligF == 5);
              }
              else
              {
                return (lig - ligF == 1);
              }
            }
          }
          else
          {
            return false;
          }

        case TypePiece.Tour:
          // Rook steps are ±1 along a line or ±8 along a column. Keeping the same line or the same
          // column prevents wrapping between lines.
          if (lig == ligF)
          {
            if (col > colF) nDelta = -1;
            else if (col < colF) nDelta = 1;
            else return false;
          }
          else if (col != colF) return false;
          else if (lig < ligF) nDelta = 8;
          else nDelta = -8;
          return Repete(nDepart, nArrivee, nDelta);
        case TypePiece.Cavalier:
          return ((coldif == 2) && (ligdif == 1)) ||
              ((coldif == 1) && (ligdif == 2));
        case TypePiece.Fou:
          // Equal column and line distances keep the steps of ±7 and ±9 on the diagonal. For
          // example, c1 (2) to f4 (29) goes through 11 and 20. Staying on the square is no move.
          if (coldif != ligdif || coldif == 0) return false;
          if (col < colF)
          {
            if (lig < ligF) nDelta = 9;
            else nDelta = -7;
          }
          else if (lig < ligF) nDelta = 7;
          else nDelta = -9;
          return Repete(nDepart, nArrivee, nDelta);
        case TypePiece.Dame:
          // The queen is tested as a rook and then as a bishop by changing the piece on the start
          // square for each test. Every path puts the queen back before returning, so the board is
          // left unchanged; a new return here must restore it as well.
          m_ech[nDepart].Set(TypePiece.Tour, nCoul);
          if (PeutAller(nDepart, nArrivee))
          {
            m_ech[nDepart].Set(TypePiece.Dame, nCoul);
            return true;
          }
          else
          {
            m_ech[nDepart].Set(TypePiece.Fou, nCoul);
            bool bRes = PeutAller(nDepart, nArrivee);
            m_ech[nDepart].Set(TypePiece.Dame, nCoul);
            return bRes;
          }
        case TypePiece.Roi:
          return (coldif <= 1) && (ligdif <= 1);
      }
      // An empty start square, or any type not listed, is accepted.
      return true;
    }

    /// <summary>
    /// Returns true if every square between the start and end squares,
    /// stepping by the given delta, is empty.
    /// </summary>
    protected bool Repete(int nDepart, int nArrivee, short delta)
    {
      // Only the squares strictly between the start and the arrival are tested. A move of one step
      // is always accepted. delta must lead exactly to nArrivee, or the loop runs off the board.
      int nPos = nDepart + delta;
      if (nPos == nArrivee) return true;

      while (nPos != nArrivee)
      {
        if (!m_ech[nPos].Vide) return false;
        nPos += delta;
      }

      return true;
    }
  }
}
