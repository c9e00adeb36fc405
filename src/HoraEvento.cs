/*
 * A time of day as an hour and a minute, compared by value through IEquatable and written as
 * zero-padded HH:mm, the form that Config joins with commas into config.txt.
 */
using System;

namespace Victoria
{
    public class HoraEvento : IEquatable<HoraEvento>
    {
        public int hora { get; set; }
        public int minuto { get; set; }

        public HoraEvento(int hora, int minuto)
        {
            this.hora = hora;
            this.minuto = minuto;
        }

        /**
         * Función para comparar fácilmente dos objetos de este tipo
         */
        public bool Equals(HoraEvento other)
        {
            if (this.hora == other.hora && this.minuto == other.minuto)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public string getHoraEventoString()
        {
            // No range check is made: 9 and 5 give "09:05", and 25 stays "25".
            return string.Format("{0}:{1}", hora.ToString().PadLeft(2, '0'), minuto.ToString().PadLeft(2, '0'));
        }
    }
}
