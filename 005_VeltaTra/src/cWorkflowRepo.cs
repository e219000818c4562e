public class cWorkflowRepo : BOSet {}
