/*
 * Packs a chess piece into one int, the type in the low four bits and the colour in bit 0x10, and
 * converts piece letters to types and back. Equality and the Est checks compare these packed
 * values.
 */
using System;

namespace Torvovan.Chess
{
	public enum CouleurPiece
	{
		Blanc = 0x00 ,
		Noir = 0x10 ,
		// Couleur du moteur tant qu'aucune position n'a été appliquée
		Joueur = 0x20
	}

	public enum TypePiece
    {
        Vide			= 0x00 ,
        Pion			= 0x01 ,
        Tour			= 0x02 ,
        Cavalier		= 0x03 ,
        Fou				= 0x04 ,
        Dame			= 0x05 ,
        Roi				= 0x06
    }
    /// <summary>
	/// Summary description for Pieces.
	/// </summary>
	public struct Piece
	{
		/// <summary>
		/// A black knight is 0x13; 0 means an empty square, which also reads as white.
		/// </summary>
		int _value;

		public Piece(TypePiece type, CouleurPiece couleur)
		{
			_value = (int)type | (int)couleur;
		}

		public void Set(TypePiece type, CouleurPiece couleur)
		{
			_value = (int)type | (int)couleur;
		}
		
		public static bool operator !=(Piece un, Piece deux)
		{
			return un._value != deux._value;
		}

		public static bool operator ==(Piece un, Piece deux)
		{
			return un._value == deux._value;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}

		public override bool Equals(object obj)
		{
			return _value == ((Piece)obj)._value;
		}

		public CouleurPiece Couleur
		{
			get
			{
				// Masks only bit 0x10, so this getter never returns Joueur.
				return (CouleurPiece) (_value & 0x10);
			}
			set
			{
				_value = (int) value | (int) this.Type;
			}
		}

		public TypePiece Type
		{
			get
			{
				return (TypePiece) (_value & 0x0f);
			}
			set
			{
				_value = (int) value | (int) this.Couleur;
			}
		}

		public bool Vide
		{
			get {return _value==0;}
		}

		public void Vider()
		{
			_value = (int)TypePiece.Vide;
		}

		public bool Est(TypePiece type)
		{
			return this.Type == type;
		}

		public bool Est(CouleurPiece couleur)
		{
			return this.Couleur == couleur;
		}
		public bool Est(TypePiece type , CouleurPiece couleur)
		{
			// Compares the whole packed value, so an empty square matches only Vide with Blanc.
			return _value == ((int)type | (int)couleur);
		}

		public bool Est(Piece p)
		{
			return _value == p._value;
		}

		/// <summary>
		/// Accepts either case and gives Vide for any other letter; ToChar answers in lower case,
		/// so Parse('N') followed by ToChar gives 'n'.
		/// </summary>
		public static TypePiece Parse(char c)
		{
			switch (char.ToLower(c))
			{
				case 'q': return TypePiece.Dame;
				case 'k': return TypePiece.Roi;
				case 'b': return TypePiece.Fou;
				case 'r': return TypePiece.Tour;
				case 'n': return TypePiece.Cavalier;
				case 'p':
					return TypePiece.Pion;
				default:
					return TypePiece.Vide;
			}
		}

		public static char ToChar(TypePiece piece)
		{
			switch (piece)
			{
				case TypePiece.Cavalier: return 'n';
				case TypePiece.Dame: return 'q';
				case TypePiece.Fou: return 'b';
				case TypePiece.Pion: return 'p';
				case TypePiece.Roi: return 'k';
				case TypePiece.Tour: return 'r';
			}

			return ' ';
		}
	}
}
