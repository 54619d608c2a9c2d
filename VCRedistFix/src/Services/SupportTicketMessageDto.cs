// A ticket's message is the support history message the conversation uses (with its title).
global using SupportTicketMessageDto = VCRedistFix.Services.SupportConversationMessageDto;
