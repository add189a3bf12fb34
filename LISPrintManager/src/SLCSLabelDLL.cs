/*
 * Named constant sets for label printing settings: dithering, rotation, fonts and alignment, RFID
 * data and tags, media type, error codes, drawing blocks, and QR, PDF417 and DataMatrix barcodes.
 * Each enum has internal accessibility by default, so it is visible only inside this assembly.
 */
namespace LISPrintManager
{
  /// <summary>
  /// Values are not contiguous: DITHER_NONE is -1 and DITHER_3 is 6, so casting a counter 0..4 does
  /// not walk these members.
  /// </summary>
  enum SLCS_DITHER_OPTION
  {
    DITHER_NONE = -1,
    DITHER_1    =  0,
    DITHER_2    =  1,
    DITHER_3    =  6,
    DITHER_4    =  7
  };

    enum SLCS_ROTATION
  {
    ROTATE_0	=0,																	
    ROTATE_90	=1,																	
    ROTATE_180	=2,																	
    ROTATE_270	=3
  };

// [FONT DATA]   
  enum SLCS_VECTOR_FONT
  {
    /// <summary>
    /// Character constants become their character codes, so (int)ASCII is 85 ('U') and (int)KS5601
    /// is 75 ('K').
    /// </summary>
    ASCII		=	'U',
    KS5601		=	'K',
    BIG5		=   'B',  
    GB2312      =   'G',     
	ShiftJIS    =   'J',
   };
   

  
   enum SLCS_FONT_DIRECTION
   {
     LEFTTORIGHT	=0,
     RIGHTTOLEFT	=1
   };

   /// <summary>
   /// Like the font set, these are character codes, e.g. LEFTALIGN is 76; SLCS_ALIGNMENT uses 0 to
   /// 3 instead, so the two must not be interchanged.
   /// </summary>
   enum SLCS_FONT_ALIGNMENT
   {
       LEFTALIGN			='L',
	   RIGHTALIGN		          ='R',
       CENTERALIGN		='C'
   };
   


   enum SLCS_RFID_DATA_TYPE
   {
       RFID_ASCII					=1,   
       RFID_HEXADECIMAL				=2,
       RFID_USER					=3,  
	   RFID_EPC				        =4
   };

  enum SLCS_RFID_TRANSPONDER_TYPE
   {
       RFID_NONE					=0,
       RFID_ISO18000_6TYPEA			=1,
       RFID_ISO18000_6TYPEB			=2,
       RFID_EPC_CLASS0				=3,
       RFID_EPC_CLASS1				=4, 
       RFID_EPC_CLASS1_GENERATION2  =5
   };
   

  enum SLCS_MEDIA_TYPE
  {
    GAP			= 0,
    CONTINUOUS	= 1,
    BLACKMARK	= 2
  };


  /// <summary>
  /// Zero alone means success; 1 to 10 describe printer states and 71, 72 and 99 sit apart from
  /// them. Casting an unlisted integer yields an unnamed value rather than an exception.
  /// </summary>
  enum SLCS_ERROR_CODE
    {
        ERR_CODE_NO_ERROR        = 0,
        ERR_CODE_NO_PAPER        = 1,
        ERR_CODE_COVER_OPEN      = 2,
        ERR_CODE_CUTTER_JAM      = 3,
        ERR_CODE_TPH_OVER_HEAT   = 4,
        ERR_CODE_AUTO_SENSING    = 5,
        ERR_CODE_NO_RIBBON       = 6,
	    ERR_CODE_LABEL_PAUSED    = 10,
      
        ERR_CODE_CONNECT         = 71,
        ERR_CODE_GETNAME	     = 72,
	    ERR_CODE_UNKNOWN         = 99
    };

    enum SLCS_BLOCK_OPTION
    {
	    LINE_OVER_WRITING		=0,
	    LINE_EXCLUSIVE_OR		=1,
	    LINE_DELETE	       =2,
	    SLOPE			    =3,
	    BOX 		       =4
 };

  enum SLCS_ALIGNMENT
   {
	    ALIGN_LEFT		  =0,
	    ALIGN_CENTER		=1,
	    ALIGN_RIGHT		   =2,
	    ALIGN_BOTH_SIDE =3
   };

  enum SLCS_QRCODE_MODEL
   {
	    QRMODEL_1		=1,
	    QRMODEL_2		=2
   };

  enum SLCS_QRCODE_ECC_LEVEL
   {
	    QRECCLEVEL_L		=1,
	    QRECCLEVEL_M		=2,
	    QRECCLEVEL_Q		=3,
	    QRECCLEVEL_H	=4
   };

  enum SLCS_PDF417_DATA_TYPE
   {
	    PDF417_TEXT_TYPE		=0,
	    PDF417_NUMERIC_TYPE		=1,
	    PDF417_BINARY_TYPE      =2
   };

    enum SLCS_CIRCLE_SIZE
    {
	    CIRCLE_SIZE_1 = 1,
	    CIRCLE_SIZE_2 = 2,
	    CIRCLE_SIZE_3 = 3,
	    CIRCLE_SIZE_4 = 4,
	    CIRCLE_SIZE_5 = 5,
	    CIRCLE_SIZE_6 = 6, 
   }; 
   
    enum SLCS_DATAMATRIX_SIZE
   {
	    DATAMATRIX_SIZE_1 = 1,
 	    DATAMATRIX_SIZE_2 = 2,
	    DATAMATRIX_SIZE_3 = 3,
	    DATAMATRIX_SIZE_4 = 4
   };


   enum SLCS_ORIENTATION
    {
        TOP2BOTTOM	=0,
        BOTTOM2TOP	=1
   };


}
