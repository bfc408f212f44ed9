namespace HackAlarm.SharedProject
{
    public class GeoIpInfo
    {
        string ip;
        public string Ip
        {
            get { return ip; }
            set { ip = value; }
        }
        string countryCode;
        public string CountryCode
        {
            get { return countryCode; }
            set { countryCode = value; }
        }
        string countryCode3;
        public string CountryCode3
        {
            get { return countryCode3; }
            set { countryCode3 = value; }
        }
        string country;
        public string Country
        {
            get { return country; }
            set { country = value; }
        }
        string region_code;
        string region;
        string city;
        string postal_code;
        string continent_code;
        string latitude;
        string longitude;
        string dma_code;
        string area_code;
        string asn;
        string isp;
        public string Isp
        {
            get { return isp; }
            set { isp = value; }
        }
        string timezone;

        public string Region_code
        {
            get { return region_code; }
            set { region_code = value; }
        }
        public string Region
        {
            get { return region; }
            set { region = value; }
        }
        public string City
        {
            get { return city; }
            set { city = value; }
        }
        public string Postal_code
        {
            get { return postal_code; }
            set { postal_code = value; }
        }
        public string Continent_code
        {
            get { return continent_code; }
            set { continent_code = value; }
        }
        public string Latitude
        {
            get { return latitude; }
            set { latitude = value; }
        }
        public string Longitude
        {
            get { return longitude; }
            set { longitude = value; }
        }
        public string Dma_code
        {
            get { return dma_code; }
            set { dma_code = value; }
        }

        public string Area_code
        {
            get { return area_code; }
            set { area_code = value; }
        }
        public string Asn
        {
            get { return asn; }
            set { asn = value; }
        }
        public string Timezone
        {
            get { return timezone; }
            set { timezone = value; }
        }

        public GeoIpInfo(string ip = "")
        {
            Ip = ip;
        }

        public override string ToString()
        {
            return string.Format("CountryCode: {0}, CountryCode3: {1}, Country: {2}", CountryCode, CountryCode3, Country);
        }
    }
}
