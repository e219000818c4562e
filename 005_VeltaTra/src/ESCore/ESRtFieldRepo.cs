public class ESRtFieldRepo : BOSet {}
