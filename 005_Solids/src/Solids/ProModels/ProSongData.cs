/*
 * An empty class whose constructor does nothing.
 */
namespace selbevex.ProModels
{    
    public class ProSongData
    {


        public ProSongData()
        {



        }
    }
}
