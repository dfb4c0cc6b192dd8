<%@ Page Title="Why TypeScript is the future" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.Articles.Why_TypeScript_is_the_future" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Why TypeScript is the future</h1>
</asp:Content>
